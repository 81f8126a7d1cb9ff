/*
 * Sets up a private Python with esptool and uses it to write ESP32 firmware over a serial port.
 * Setup downloads an embedded Python build into the local app-data folder, enables site-packages,
 * bootstraps pip and installs esptool. Every later esptool command prefers that interpreter and
 * falls back to python on PATH. Flashing runs in order: ExtractFirmwareFiles unpacks four
 * components into one temp folder, FlashEsp32Async erases the chip and writes them at fixed
 * offsets, and CleanupTempFiles removes the folder. Progress reaches callers only through the two
 * events, and the chip esptool reports during the erase is kept in an instance field to pick the
 * bootloader offset for the write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObriNo
{
    public class FlashUtils
    {
        private const string PythonCommand = "python";
        private const string EsptoolPackage = "esptool";
        /// <summary>
        /// Static, so it is shared by every instance. ExtractFirmwareFiles and CleanupTempFiles
        /// delete its whole contents, so only one firmware set exists there at a time.
        /// </summary>
        private static readonly string TempFlashDirectory = Path.Combine(
            Path.GetTempPath(), 
            "ReworkTC_Flash"
        );
        
        // Portable Python directory - stored in app data folder
        private static readonly string EmbeddedPythonDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ReworkPro",
            "Python"
        );
        
        private const string PythonEmbeddedUrl = "https://www.python.org/ftp/python/3.11.8/python-3.11.8-embed-amd64.zip";
        private const string GetPipUrl = "https://bootstrap.pypa.io/get-pip.py";
        
        /// <summary>
        /// A single static client serves every download of every instance, rather than one client
        /// per request.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();
        
        // Chip that esptool reported detecting in its last run
        private string? _detectedChip;
        
        /// <summary>
        /// Raised from the calling flow and also from process output callbacks, which run on
        /// thread-pool threads while a child process is active. UI subscribers therefore have to
        /// marshal to their own thread.
        /// </summary>
        public event EventHandler<string>? ProgressUpdated;
        /// <summary>
        /// Carries the fixed milestones of the setup and flash sequences as well as esptool's own
        /// percentages. The esptool values are capped at 95, and 100 is sent only after a
        /// successful write.
        /// </summary>
        public event EventHandler<int>? PercentageUpdated;
        
        #region Python & Esptool Installation/Checking
        
        /// <summary>
        /// Checks if Python is installed and returns version info
        /// </summary>
        public static async Task<(bool isInstalled, string version)> CheckPythonInstallationAsync()
        {
            // First check embedded Python
            if (IsEmbeddedPythonInstalled())
            {
                // Any failure of the embedded interpreter, whether an exception or a non-zero
                // exit, falls through to the PATH check below rather than being reported as not
                // installed.
                try
                {
                    var embeddedPython = GetEmbeddedPythonPath();
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = embeddedPython,
                            Arguments = "--version",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                        }
                    };
                    
                    process.Start();
                    var output = await process.StandardOutput.ReadToEndAsync();
                    var error = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    
                    if (process.ExitCode == 0)
                    {
                        // Some interpreters print the version to stderr instead of stdout, so
                        // stderr is used when stdout is empty. Trimming removes the trailing
                        // newline.
                        var version = !string.IsNullOrEmpty(output) ? output.Trim() : error.Trim();
                        // The suffix lets callers see from the returned text which interpreter
                        // answered.
                        return (true, version + " (Embedded)");
                    }
                }
                catch { }
            }
            
            // Then check system Python
            try
            {
                // Launches whatever "python" resolves to on PATH; if nothing does, Start throws
                // and the catch below turns that into a not-installed result.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = PythonCommand,
                        Arguments = "--version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                
                process.Start();
                var output = await process.StandardOutput.ReadToEndAsync();
                var error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                
                if (process.ExitCode == 0)
                {
                    var version = !string.IsNullOrEmpty(output) ? output.Trim() : error.Trim();
                    return (true, version);
                }
            }
            catch (Exception)
            {
                // Python not in PATH
            }
            
            // Reached when neither interpreter started or both exited non-zero; the version is
            // then empty, never null.
            return (false, string.Empty);
        }
        
        /// <summary>
        /// Checks if esptool is installed
        /// </summary>
        public static async Task<bool> CheckEsptoolInstallationAsync()
        {
            // Uses the same interpreter choice as ExecuteEsptoolCommandAsync, so true means
            // esptool loads in the Python that flashing will run.
            var pythonExe = GetPythonExecutable();
            
            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = "-m esptool version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                
                process.Start();
                await process.WaitForExitAsync();
                // Only the exit code decides: zero means the module loaded and ran its version
                // command.
                return process.ExitCode == 0;
            }
            catch (Exception)
            {
                // A missing interpreter throws from Start and is reported the same way as a
                // missing esptool.
                return false;
            }
        }
        
        /// <summary>
        /// Completely automated setup: downloads Python embedded, configures it, installs pip and esptool
        /// </summary>
        public async Task<bool> InstallPythonAndDependenciesAsync()
        {
            // Each step must succeed before the next one starts. The first failure reports its own
            // message and returns false, and anything thrown lands in the outer catch. Percentages
            // jump between fixed milestones: 0, 5, 30, 45, 50, 60, 75, 100.
            try
            {
                OnProgressUpdated("Starting one-click setup...");
                OnPercentageUpdated(0);
                
                // 1. Download Python Embedded
                OnProgressUpdated("Downloading Python embedded (this may take a minute)...");
                OnPercentageUpdated(5);
                
                // The archive goes to the system temp folder and is deleted once extracted.
                // FileMode.Create in DownloadFileAsync overwrites an archive left by an earlier
                // attempt.
                string zipPath = Path.Combine(Path.GetTempPath(), "python-embedded.zip");
                if (!await DownloadFileAsync(PythonEmbeddedUrl, zipPath))
                {
                    OnProgressUpdated("Failed to download Python");
                    return false;
                }
                
                OnPercentageUpdated(30);
                OnProgressUpdated("Extracting Python...");
                
                // 2. Extract to embedded folder
                if (Directory.Exists(EmbeddedPythonDirectory))
                {
                    // The old install has to be wiped because ExtractToDirectory throws when a
                    // target file already exists. This also removes any pip and esptool installed
                    // earlier, which the later steps install again.
                    Directory.Delete(EmbeddedPythonDirectory, true);
                }
                
                Directory.CreateDirectory(EmbeddedPythonDirectory);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, EmbeddedPythonDirectory);
                File.Delete(zipPath);
                
                // Configuration has to come before the pip steps. Packages go to site-packages,
                // which the embedded build adds to sys.path only when "import site" is active in
                // its ._pth file.
                OnPercentageUpdated(45);
                OnProgressUpdated("Configuring Python...");
                
                // 3. Modify python._pth to enable site-packages
                ConfigureEmbeddedPython();
                
                OnPercentageUpdated(50);
                OnProgressUpdated("Downloading pip installer...");
                
                // 4. Download get-pip.py
                string getPipPath = Path.Combine(EmbeddedPythonDirectory, "get-pip.py");
                // get-pip.py is kept inside the Python folder because InstallPipAsync builds this
                // same path to run it.
                if (!await DownloadFileAsync(GetPipUrl, getPipPath))
                {
                    OnProgressUpdated("Failed to download pip installer");
                    return false;
                }
                
                OnPercentageUpdated(60);
                OnProgressUpdated("Installing pip...");
                
                // 5. Install pip
                if (!await InstallPipAsync())
                {
                    OnProgressUpdated("Failed to install pip");
                    return false;
                }
                
                // InstallEsptoolAsync resolves the interpreter through GetPythonExecutable, which
                // now finds the freshly extracted python.exe, so esptool is installed into the
                // embedded Python and not a system one.
                OnPercentageUpdated(75);
                OnProgressUpdated("Installing esptool...");
                
                // 6. Install esptool
                if (!await InstallEsptoolAsync())
                {
                    OnProgressUpdated("Failed to install esptool");
                    return false;
                }
                
                OnPercentageUpdated(100);
                OnProgressUpdated("✓ Setup completed successfully! Python and esptool are ready.");
                return true;
            }
            catch (Exception ex)
            {
                // Covers errors thrown outside the helpers, such as a failed delete or extraction;
                // the helpers report and swallow their own errors.
                OnProgressUpdated($"Error during setup: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// ResponseHeadersRead returns as soon as the headers arrive, so the body streams straight
        /// into the file instead of being buffered in memory. A non-success status throws from
        /// EnsureSuccessStatusCode and, like any network or file error, becomes a progress message
        /// and false.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string destinationPath)
        {
            try
            {
                using var response = await _httpClient.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                
                // FileShare.None keeps other openers out until the stream is closed, which happens
                // before true is returned.
                using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fileStream);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                OnProgressUpdated($"Download error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Edits only the first python*._pth file found and returns silently when there is none.
        /// With a "#import site" line, every such line is uncommented. With an existing "import
        /// site", the lines stay as they are. With neither, the line is appended. The file is
        /// rewritten whenever the method gets past the first check.
        /// </summary>
        private void ConfigureEmbeddedPython()
        {
            // Find python*._pth file (e.g., python310._pth)
            var pthFiles = Directory.GetFiles(EmbeddedPythonDirectory, "python*._pth");
            if (pthFiles.Length == 0) return;
            
            var pthFile = pthFiles[0];
            var lines = File.ReadAllLines(pthFile).ToList();
            
            // Check if already uncommented
            bool alreadyUncommented = lines.Any(l => l.Trim() == "import site");
            
            // Uncomment "import site" line
            if (lines.Any(l => l.Trim() == "#import site"))
            {
                // The Trim comparison tolerates surrounding spaces: "  #import site " becomes
                // "import site", losing its indentation.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Trim() == "#import site")
                    {
                        lines[i] = "import site";
                    }
                }
            }
            // Or add if not exists and not already uncommented
            else if (!alreadyUncommented)
            {
                lines.Add("import site");
            }
            
            File.WriteAllLines(pthFile, lines);
        }
        
        /// <summary>
        /// Always runs the embedded interpreter, never the PATH fallback, with the Python folder as
        /// working directory. Each non-empty line from stdout or stderr is forwarded as progress,
        /// and success is judged by exit code alone.
        /// </summary>
        private async Task<bool> InstallPipAsync()
        {
            try
            {
                string pythonExe = GetEmbeddedPythonPath();
                string getPipPath = Path.Combine(EmbeddedPythonDirectory, "get-pip.py");
                
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = $"\"{getPipPath}\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WorkingDirectory = EmbeddedPythonDirectory
                    }
                };
                
                // One handler serves both streams, so pip's warnings on stderr appear in the same
                // progress feed as its normal output.
                DataReceivedEventHandler reportLine = (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        OnProgressUpdated(e.Data);
                };
                process.OutputDataReceived += reportLine;
                process.ErrorDataReceived += reportLine;
                
                process.Start();
                // The asynchronous readers can only begin after Start; they drain both pipes while
                // the process runs.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                await process.WaitForExitAsync();
                
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                OnProgressUpdated($"Error installing pip: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Installs esptool using pip with progress reporting
        /// </summary>
        public async Task<bool> InstallEsptoolAsync()
        {
            try
            {
                OnProgressUpdated("Installing esptool...");
                // When called on its own before setup, this may resolve to python on PATH and
                // install esptool there.
                var pythonExe = GetPythonExecutable();
                
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = $"-m pip install {EsptoolPackage}",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                
                DataReceivedEventHandler reportLine = (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        OnProgressUpdated(e.Data);
                    }
                };
                process.OutputDataReceived += reportLine;
                process.ErrorDataReceived += reportLine;
                
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                await process.WaitForExitAsync();
                
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                OnProgressUpdated($"Error installing esptool: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Checks if embedded Python is installed
        /// </summary>
        private static bool IsEmbeddedPythonInstalled()
        {
            return File.Exists(GetEmbeddedPythonPath());
        }
        
        /// <summary>
        /// Gets the path to embedded Python executable
        /// </summary>
        private static string GetEmbeddedPythonPath()
        {
            return Path.Combine(EmbeddedPythonDirectory, "python.exe");
        }
        
        /// <summary>
        /// Gets the correct Python executable to use
        /// </summary>
        private static string GetPythonExecutable()
        {
            // The existence check is repeated on every call, so a setup that finishes mid-session
            // takes effect at once.
            if (IsEmbeddedPythonInstalled())
            {
                return GetEmbeddedPythonPath();
            }
            return PythonCommand;
        }
        
        #endregion
        
        #region Firmware Extraction & Flashing
        
        /// <summary>
        /// Extracts firmware components to temp directory
        /// </summary>
        public static string ExtractFirmwareFiles(string fwFilePath)
        {
            // Reads the entire file as text and hands it to FirmwarePacker.ExtractFile once per
            // component. The returned folder path is what FlashEsp32Async expects as its
            // firmwareDirectory.
            if (!File.Exists(fwFilePath))
            {
                // Checked before anything is deleted, so a missing file leaves the previous
                // extraction in place.
                throw new FileNotFoundException($"Firmware file not found: {fwFilePath}");
            }
            
            string compactedData = File.ReadAllText(fwFilePath);
            
            // Emptying the folder first keeps components from an earlier firmware from mixing with
            // this one.
            if (Directory.Exists(TempFlashDirectory))
            {
                Directory.Delete(TempFlashDirectory, true);
            }
            
            Directory.CreateDirectory(TempFlashDirectory);
            
            // Extract each component file
            ExtractAndSaveFile(compactedData, "boot_app0.bin");
            // These four names have to match the file names FlashEsp32Async looks for.
            ExtractAndSaveFile(compactedData, "bootloader.bin");
            ExtractAndSaveFile(compactedData, "partitions.bin");
            ExtractAndSaveFile(compactedData, "firmware.bin");
            
            return TempFlashDirectory;
        }
        
        /// <summary>
        /// Writes the bytes FirmwarePacker.ExtractFile returns for this name under the same name in
        /// the temp folder. Any exception from the extraction propagates to the caller of
        /// ExtractFirmwareFiles.
        /// </summary>
        private static void ExtractAndSaveFile(string compactedData, string fileName)
        {
            var binData = FirmwarePacker.ExtractFile(compactedData, fileName);
            File.WriteAllBytes(Path.Combine(TempFlashDirectory, fileName), binData);
        }
        
        /// <summary>
        /// Flashes ESP32 firmware
        /// Flash layout (esptool v5.x compatible):
        /// 0x1000   bootloader.bin (ESP32)
        /// 0x0000   bootloader.bin (ESP32-C3, S3, C6)
        /// 0x8000   partitions.bin
        /// 0xe000   boot_app0.bin
        /// 0x10000  firmware.bin (may vary, check sdkconfig)
        /// </summary>
        public async Task<bool> FlashEsp32Async(string comPort, string firmwareDirectory, string? chipType = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Determine bootloader address based on chip type
                string bootloaderAddress = "0x1000"; // Default for original ESP32
                // Maps the caller's chip name, case-insensitive and with or without a hyphen, to
                // the bootloader offset. Null, empty and unknown names, including plain "esp32",
                // keep 0x1000. For example, "ESP32-S3" becomes "esp32-s3" and gives 0x0000.
                switch (chipType?.ToLower())
                {
                    case "esp32-c3":
                    case "esp32c3":
                        bootloaderAddress = "0x0000";
                        break;
                    case "esp32-s2":
                    case "esp32s2":
                        bootloaderAddress = "0x1000";
                        break;
                    case "esp32-s3":
                    case "esp32s3":
                        bootloaderAddress = "0x0000";
                        break;
                    case "esp32-c6":
                    case "esp32c6":
                        bootloaderAddress = "0x0000";
                        break;
                    default:
                        bootloaderAddress = "0x1000"; // Original ESP32
                        break;
                }
                
                OnProgressUpdated("Preparing to flash ESP32...");
                OnPercentageUpdated(0);
                
                string bootAppPath = Path.Combine(firmwareDirectory, "boot_app0.bin");
                string bootloaderPath = Path.Combine(firmwareDirectory, "bootloader.bin");
                string partitionPath = Path.Combine(firmwareDirectory, "partitions.bin");
                string firmwareBinPath = Path.Combine(firmwareDirectory, "firmware.bin");
                
                // Verify all files exist
                if (!File.Exists(bootAppPath) || !File.Exists(bootloaderPath) || 
                    !File.Exists(partitionPath) || !File.Exists(firmwareBinPath))
                {
                    // Checked before any esptool run, so a missing component never leaves the chip
                    // erased with nothing written.
                    throw new FileNotFoundException("One or more firmware files are missing.");
                }
                
                // Use "auto" for chip type by default to let esptool detect it
                string chipArg = string.IsNullOrWhiteSpace(chipType) ? "auto" : chipType.ToLower().Replace("-", "");
                // chipArg uses esptool's spelling, lower case without hyphens: "ESP32-C3" becomes
                // "esp32c3", and blank input becomes "auto".
                OnProgressUpdated($"Chip type: {chipArg}");
                
                // Only plain chip and port names may be passed on to esptool
                if (!Regex.IsMatch(chipArg, @"^[A-Za-z0-9_\-./:]+$") ||
                    !Regex.IsMatch(comPort ?? string.Empty, @"^[A-Za-z0-9_\-./:]+$"))
                {
                    // Both values are placed unquoted into the esptool command line, so the
                    // pattern admits only letters, digits and _ - . / :, with no spaces or quotes
                    // that would split or extend the arguments. A null port is tested as empty and
                    // fails, because the pattern needs at least one character.
                    OnProgressUpdated("Invalid chip type or port name.");
                    return false;
                }
                
                // First, erase flash
                OnProgressUpdated("Erasing flash...");
                OnPercentageUpdated(10);
                
                // Cleared before the erase so a chip seen in an earlier run on this instance
                // cannot pick the offset for this one; the stdout handler in
                // ExecuteEsptoolCommandAsync fills it in.
                _detectedChip = null;
                // The erase runs at esptool's default baud rate; only the write below asks for
                // 460800.
                var eraseCommand = $"--chip {chipArg} -p {comPort} erase_flash";
                var eraseResult = await ExecuteEsptoolCommandAsync(eraseCommand, cancellationToken);
                
                if (!eraseResult)
                {
                    // esptool's failure output and exit code have already been reported, so
                    // nothing more is added here.
                    return false;
                }
                
                // With auto-detection, the chip esptool found decides the bootloader address as above
                if (chipArg == "auto" && Regex.IsMatch(_detectedChip ?? "", "^ESP32-(C3|S3|C6)$"))
                {
                    // Only the erase output counts, and only with "auto"; an explicit chip type
                    // keeps the switch result. For example, "Chip is ESP32-C3 (QFN32)" captures
                    // "ESP32-C3" and gives 0x0000. "Chip is ESP32-D0WD-V3" captures
                    // "ESP32-D0WD-V3", which does not match, so 0x1000 stays.
                    bootloaderAddress = "0x0000";
                }
                
                // Then write firmware components
                OnProgressUpdated("Writing firmware...");
                OnPercentageUpdated(30);
                
                // Flash layout:
                // {bootloaderAddress}  bootloader.bin
                // 0x8000   partitions.bin (partition table)
                // 0xE000   boot_app0.bin (OTA state)
                // 0x10000  firmware.bin (app0)
                var writeCommand = $"--chip {chipArg} -p {comPort} -b 460800 write_flash {bootloaderAddress} \"{bootloaderPath}\" " +
                                   $"0x8000 \"{partitionPath}\" " +
                                   $"0xe000 \"{bootAppPath}\" " +
                                   $"0x10000 \"{firmwareBinPath}\"";
                
                // One esptool run writes all four images; the paths are quoted so a temp folder
                // with spaces stays one argument each.
                var writeResult = await ExecuteEsptoolCommandAsync(writeCommand, cancellationToken);
                
                if (writeResult)
                {
                    OnProgressUpdated("Flash completed successfully!");
                    OnPercentageUpdated(100);
                }
                
                // A failed write leaves the percentage wherever esptool's output last put it.
                return writeResult;
            }
            catch (Exception ex)
            {
                // Reached by the missing-file exception and other unexpected errors. A
                // cancellation is caught inside ExecuteEsptoolCommandAsync and arrives here only
                // as false.
                OnProgressUpdated($"Error during flash: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Runs "python -m esptool" with the given arguments, using the interpreter from
        /// GetPythonExecutable. Every output line is forwarded as progress, and the result is true
        /// only on exit code 0. The stdout handler also records the detected chip and turns
        /// percentage text into PercentageUpdated values.
        /// </summary>
        private async Task<bool> ExecuteEsptoolCommandAsync(string arguments, CancellationToken cancellationToken)
        {
            try
            {
                var pythonExe = GetPythonExecutable();
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = $"-m esptool {arguments}",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        OnProgressUpdated(e.Data);
                        
                        // Matches after any of three prefixes and captures ESP32 followed by
                        // letters, digits, underscores and hyphens, so the capture ends at the
                        // first space or parenthesis. A later matching line overwrites an earlier
                        // one.
                        var chip = Regex.Match(e.Data, @"(?:Detecting chip type\.\.\.|Chip is|Chip type:)\s*(ESP32[-\w]*)");
                        if (chip.Success) _detectedChip = chip.Groups[1].Value;
                        
                        // Parse progress percentage if available
                        if (e.Data.Contains("%"))
                        {
                            // Takes the first number directly before a percent sign: "... 42%"
                            // gives 42. The number is passed on unscaled, so the bar follows
                            // esptool's own 0 to 100 rather than staying within the 30 to 100
                            // milestone range.
                            var match = Regex.Match(e.Data, @"(\d+)%");
                            if (match.Success && int.TryParse(match.Groups[1].Value, out int percent))
                            {
                                // 100 is sent only by FlashEsp32Async after a successful write, so
                                // a finished erase stays below it.
                                OnPercentageUpdated(Math.Min(percent, 95)); // Cap at 95% until complete
                            }
                        }
                    }
                };
                
                // stderr lines are forwarded but not searched for a chip name or a percentage.
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        OnProgressUpdated(e.Data);
                    }
                };
                
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                
                // Cancelling ends esptool itself, not only the wait for it
                using var killOnCancel = cancellationToken.Register(() => { try { process.Kill(true); } catch { } });
                // If the token is already cancelled, the registered callback runs at once. The
                // wait itself also throws OperationCanceledException, which the first catch turns
                // into a cancelled message and false.
                await process.WaitForExitAsync(cancellationToken);
                
                // A non-zero exit is the only failure signal here; esptool's error text has
                // already been forwarded line by line.
                if (process.ExitCode != 0)
                {
                    OnProgressUpdated($"esptool failed with exit code {process.ExitCode}");
                    return false;
                }
                
                return true;
            }
            catch (OperationCanceledException)
            {
                OnProgressUpdated("Flash operation cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                OnProgressUpdated($"Error executing esptool: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Cleans up temporary files
        /// </summary>
        public static void CleanupTempFiles()
        {
            try
            {
                // Does nothing when the folder is absent. A delete that fails, for example on a
                // file still held open, is ignored and the folder may remain.
                if (Directory.Exists(TempFlashDirectory))
                {
                    Directory.Delete(TempFlashDirectory, true);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
        
        /// <summary>
        /// A subclass can override this hook to intercept every message, including each forwarded
        /// pip and esptool line.
        /// </summary>
        protected virtual void OnProgressUpdated(string message)
        {
            // Runs on whatever thread calls it, including process output threads, and does nothing
            // when there are no subscribers.
            ProgressUpdated?.Invoke(this, message);
        }
        
        protected virtual void OnPercentageUpdated(int percentage)
        {
            PercentageUpdated?.Invoke(this, percentage);
        }
        
        #endregion
    }
}
