/*
 * Loads a packed firmware text file, checks that it holds the four ESP32 image sections, and later
 * unpacks them into a fresh temporary folder that FlashUtils writes to a serial port. The packed
 * text stays in _packedFirmwareData between the file pick and the flash, so
 * SelectESP32FirmwareFile must succeed before FlashDeviceAsync; otherwise FlashDeviceAsync reports
 * an error and returns false. Every stage reports through the ProgressChanged event, with
 * FlashUtils output mapped onto a 0 to 100 scale. The unpacked folder is deleted in a finally
 * block once flashing ends, whatever the outcome. Static helpers probe for a Python interpreter
 * and open its download page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObriNo;

namespace PelbeZo;

/// <summary>
/// Handles firmware flashing for ESP32 devices.
/// </summary>
public class DeviceFlasher
{
    /// <summary>
    /// Event payload where one instance usually carries just one of a status line, a percentage, an
    /// error or completion; fields that are not set keep their defaults of 0, empty string or
    /// false.
    /// </summary>
    public class FlashProgress
    {
        public int ProgressPercentage { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public bool IsComplete { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Empty means no chip type is passed on; FlashESP32Async turns it into null before calling
    /// FlashUtils.
    /// </summary>
    private string _chipType = string.Empty;

    public event EventHandler<FlashProgress>? ProgressChanged;

    private CancellationTokenSource? _flashCancellation;
    private string? _packedFirmwareData;
    private string? _tempDirectory;

    public DeviceFlasher()
    {
    }

    /// <summary>
    /// Sets the ESP32 chip type for flashing. Empty string means auto-detect.
    /// </summary>
    public void SetChipType(string chipType)
    {
        // A null argument is stored as empty, so later checks only need IsNullOrEmpty.
        _chipType = chipType ?? string.Empty;
    }

    /// <summary>
    /// Checks if Python is installed on the system by testing command execution.
    /// </summary>
    public static bool IsPythonInstalled()
    {
        // Starts the interpreter synchronously on the calling thread and waits up to five seconds
        // for each probe.
        try
        {
            // Simplest check: try to run "python --version"
            var startInfo = new ProcessStartInfo
            {
                FileName = "python",
                Arguments = "--version",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            if (!process.WaitForExit(5000)) process.Kill();

            // A nonzero exit code returns false here without trying python3. The fallback runs
            // only when this block throws, for example when no python executable can be started,
            // or when ExitCode is read before the timed-out, killed process has ended.
            return process.ExitCode == 0;
        }
        catch
        {
            // Try python3 as well
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "python3",
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using var process = new Process { StartInfo = startInfo };
                process.Start();
                if (!process.WaitForExit(5000)) process.Kill();

                return process.ExitCode == 0;
            }
            catch
            {
                // Both launches threw, so Python is treated as absent.
                return false;
            }
        }
    }

    /// <summary>
    /// Gets the URL to download Python installer.
    /// </summary>
    public static string GetPythonDownloadUrl()
    {
        return "https://www.python.org/downloads/";
    }

    /// <summary>
    /// Opens the Python download page in the default browser.
    /// </summary>
    public static void OpenPythonDownloadPage()
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser;
            // with it false, Process.Start would try to run the URL as an executable.
            var psi = new ProcessStartInfo
            {
                FileName = GetPythonDownloadUrl(),
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            // Any launch failure is wrapped so callers see one exception type, with the original
            // kept as InnerException.
            throw new InvalidOperationException($"Failed to open browser: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Prompts user to select the packed firmware file.
    /// </summary>
    public bool SelectESP32FirmwareFile()
    {
        // The filter still lets any file be chosen; the content check below decides validity, not
        // the extension.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Packed ESP32 Firmware File",
            Filter = "Firmware Files (*.fw;*.txt)|*.fw;*.txt|All Files (*.*)|*.*",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool. Cancelling gives false or null, falls through to
        // return false, and leaves any firmware loaded earlier untouched.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // The whole packed file is read as text; its sections are only decoded later, in
                // ExtractFirmwareFiles.
                _packedFirmwareData = File.ReadAllText(dialog.FileName);

                // Validate that it's a valid packed firmware file by checking for required sections
                if (!_packedFirmwareData.Contains("[bootloader.bin]") ||
                    !_packedFirmwareData.Contains("[partitions.bin]") ||
                    !_packedFirmwareData.Contains("[boot_app0.bin]") ||
                    !_packedFirmwareData.Contains("[firmware.bin]"))
                {
                    // Only the four bracketed section headers are looked for here; their contents
                    // are not examined until extraction.
                    MessageBox.Show(
                        "The selected file does not appear to be a valid packed firmware file. " +
                        "Please ensure it contains all required firmware components.",
                        "Invalid Firmware File",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // Clearing the field makes HasFirmwareFile false, so a rejected file also
                    // discards any firmware loaded earlier.
                    _packedFirmwareData = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to read firmware file: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // A read failure discards earlier firmware in the same way.
                _packedFirmwareData = null;
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Installs esptool if not already installed.
    /// </summary>
    public async Task<bool> InstallEsptoolAsync()
    {
        try
        {
            // Runs only the python command, without the python3 fallback that IsPythonInstalled
            // has.
            var psi = new ProcessStartInfo
            {
                FileName = "python",
                Arguments = "-m pip install esptool",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            var process = new Process { StartInfo = psi };
            // OutputDataReceived is raised on a thread-pool thread, so ProgressChanged fires off
            // the UI thread here.
            DataReceivedEventHandler reportLine = (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    // Each non-empty stdout or stderr line becomes a status event with a fixed 50 percent.
                    ProgressChanged?.Invoke(this, new FlashProgress
                    {
                        StatusMessage = e.Data,
                        ProgressPercentage = 50
                    });
                }
            };
            process.OutputDataReceived += reportLine;
            // Standard error is read as well, so that pip never blocks on a full pipe.
            process.ErrorDataReceived += reportLine;

            process.Start();
            // BeginOutputReadLine must come after Start; until it is called, the handler above
            // receives nothing.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();

            // Success is judged only by pip's exit code.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                IsError = true,
                ErrorMessage = $"Failed to install esptool: {ex.Message}"
            });
            return false;
        }
    }

    /// <summary>
    /// Extracts individual firmware files from packed firmware data to a temporary directory.
    /// </summary>
    private string ExtractFirmwareFiles()
    {
        // Guards direct callers, although FlashESP32Async already checks this before calling.
        if (string.IsNullOrEmpty(_packedFirmwareData))
        {
            throw new InvalidOperationException("No firmware data loaded.");
        }

        // Create temporary directory
        string tempDir = Path.Combine(Path.GetTempPath(), $"ESP32Firmware_{Guid.NewGuid():N}");
        // The GUID in N format (32 hex digits, no hyphens) gives each extraction its own folder,
        // so repeated runs do not share files.
        Directory.CreateDirectory(tempDir);

        try
        {
            // Extract and write firmware files to temp directory
            byte[] bootloaderData = FirmwarePacker.ExtractFile(_packedFirmwareData, "bootloader.bin");
            byte[] partitionData = FirmwarePacker.ExtractFile(_packedFirmwareData, "partitions.bin");
            byte[] bootAppData = FirmwarePacker.ExtractFile(_packedFirmwareData, "boot_app0.bin");
            byte[] firmwareData = FirmwarePacker.ExtractFile(_packedFirmwareData, "firmware.bin");

            // Writing starts only after all four sections have been extracted, so an extraction
            // failure leaves only the empty folder for the catch below to remove.
            File.WriteAllBytes(Path.Combine(tempDir, "bootloader.bin"), bootloaderData);
            File.WriteAllBytes(Path.Combine(tempDir, "partitions.bin"), partitionData);
            File.WriteAllBytes(Path.Combine(tempDir, "boot_app0.bin"), bootAppData);
            File.WriteAllBytes(Path.Combine(tempDir, "firmware.bin"), firmwareData);

            // The caller owns this folder and must delete it; FlashESP32Async stores it in
            // _tempDirectory for CleanupTempFiles.
            return tempDir;
        }
        catch
        {
            // Clean up on error
            if (Directory.Exists(tempDir))
            {
                // A failed delete is swallowed so that the rethrow passes on the original
                // exception rather than the cleanup error.
                try { Directory.Delete(tempDir, true); } catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// Cleans up temporary firmware files.
    /// </summary>
    private void CleanupTempFiles()
    {
        // Does nothing when no folder was recorded or the folder is already gone, so a second call
        // has no effect.
        if (!string.IsNullOrEmpty(_tempDirectory) && Directory.Exists(_tempDirectory))
        {
            try
            {
                Directory.Delete(_tempDirectory, true);
                // The path is forgotten only after a successful delete; if deletion fails the path
                // stays recorded, and a later call tries again.
                _tempDirectory = null;
            }
            catch (Exception ex)
            {
                // Deletion errors never escape; they become a plain status message, not an error
                // event.
                ProgressChanged?.Invoke(this, new FlashProgress
                {
                    StatusMessage = $"Warning: Failed to clean up temporary files: {ex.Message}"
                });
            }
        }
    }

    /// <summary>
    /// Flashes firmware to ESP32 device using esptool.
    /// </summary>
    public async Task<bool> FlashDeviceAsync(string comPort)
    {
        // The finally below deletes the extracted folder on every exit path: success, a false
        // result, or an exception.
        try
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                StatusMessage = "Starting flash process...",
                ProgressPercentage = 0
            });

            // Any exception that escapes FlashESP32Async becomes an error event and a false result
            // here, so callers get a bool rather than an exception.
            return await FlashESP32Async(comPort);
        }
        catch (Exception ex)
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                IsError = true,
                ErrorMessage = $"Flash failed: {ex.Message}"
            });
            return false;
        }
        finally
        {
            // Clean up temporary files
            CleanupTempFiles();
        }
    }

    private async Task<bool> FlashESP32Async(string comPort)
    {
        // Without loaded firmware nothing is extracted or flashed.
        if (string.IsNullOrEmpty(_packedFirmwareData))
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                IsError = true,
                ErrorMessage = "Please select a packed firmware file first."
            });
            return false;
        }

        ProgressChanged?.Invoke(this, new FlashProgress
        {
            StatusMessage = "Extracting firmware files...",
            ProgressPercentage = 5
        });

        // Extract firmware files to temporary directory
        try
        {
            // Stored in the field so that the finally block in FlashDeviceAsync can delete the
            // folder once flashing ends.
            _tempDirectory = ExtractFirmwareFiles();
        }
        catch (Exception ex)
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                IsError = true,
                ErrorMessage = $"Failed to extract firmware files: {ex.Message}"
            });
            return false;
        }

        // Use shared FlashUtils. Map output to progress events.
        var utils = new FlashUtils();
        // Forwarded message events leave ProgressPercentage at its default of 0.
        utils.ProgressUpdated += (s, message) =>
        {
            ProgressChanged?.Invoke(this, new FlashProgress { StatusMessage = message });
        };

        // Rescales FlashUtils' 0 to 100 into 30 to 95, above the 5 used for extraction and below
        // the final 100. For example, 0 gives 30, 50 gives 30 + (int)32.5 = 62, and 100 gives 95.
        utils.PercentageUpdated += (s, percentage) =>
        {
            // Map FlashUtils percentages into the UI range (30-95)
            int uiPercent = 30 + (int)(percentage * 0.65);
            ProgressChanged?.Invoke(this, new FlashProgress { ProgressPercentage = uiPercent });
        };

        try
        {
            // An empty chip type is passed as null, so FlashUtils receives no explicit chip.
            string? chipType = string.IsNullOrEmpty(_chipType) ? null : _chipType;
            // _tempDirectory is set here, because a failed extraction has already returned.
            _flashCancellation = new CancellationTokenSource();
            bool success = await utils.FlashEsp32Async(comPort, _tempDirectory, chipType, _flashCancellation.Token);

            if (success)
            {
                // This is the only event that sets IsComplete, and it moves the bar to 100.
                ProgressChanged?.Invoke(this, new FlashProgress
                {
                    StatusMessage = "ESP32 flashed successfully!",
                    ProgressPercentage = 100,
                    IsComplete = true
                });
                return true;
            }
            else
            {
                // A false result from FlashUtils carries no detail, so a general hint is reported;
                // FlashUtils' own messages have already been forwarded as status lines.
                ProgressChanged?.Invoke(this, new FlashProgress
                {
                    IsError = true,
                    ErrorMessage = "Flash failed. Make sure the device is connected and not in use by another program."
                });
                return false;
            }
        }
        catch (Exception ex)
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                IsError = true,
                ErrorMessage = $"Flash error: {ex.Message}"
            });
            return false;
        }
    }

    private void ParseESP32Progress(string output)
    {
        // Progress lines start with "Writing at" and carry the percentage between '(' and '%'
        if (output.Contains("Writing at"))
        {
            var percentIndex = output.IndexOf('(');
            if (percentIndex > 0)
            {
                var endIndex = output.IndexOf('%', percentIndex);
                if (endIndex > percentIndex)
                {
                    if (int.TryParse(output.Substring(percentIndex + 1, endIndex - percentIndex - 1).Trim(), out int percent))
                    {
                        // Map 0-100% of writing to 30-95% of total progress
                        int overallPercent = 30 + (int)(percent * 0.65);
                        ProgressChanged?.Invoke(this, new FlashProgress
                        {
                            StatusMessage = $"Writing firmware... {percent}%",
                            ProgressPercentage = overallPercent
                        });
                    }
                }
            }
        }
        else if (output.Contains("Leaving"))
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                StatusMessage = "Finalizing...",
                ProgressPercentage = 95
            });
        }
        else
        {
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                StatusMessage = output
            });
        }
    }

    public void CancelFlash()
    {
        if (_flashCancellation != null && !_flashCancellation.IsCancellationRequested)
        {
            // FlashUtils ends the running esptool process when its token is cancelled.
            _flashCancellation.Cancel();
            ProgressChanged?.Invoke(this, new FlashProgress
            {
                IsError = true,
                ErrorMessage = "Flash operation cancelled by user"
            });
        }
        
        CleanupTempFiles();
    }

    /// <summary>
    /// True after a successful SelectESP32FirmwareFile until a later rejected or unreadable file
    /// clears it; cancelling the dialog keeps it.
    /// </summary>
    public bool HasFirmwareFile()
    {
        return !string.IsNullOrEmpty(_packedFirmwareData);
    }
}
