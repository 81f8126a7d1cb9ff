/*
 * Flashes firmware folders built by FirmwareTests onto a plain file passed as the port, then reads
 * that file back to check where each image landed. Other tests cover the Python and esptool
 * checks, refusal of a bad port name, a missing board, cancellation ending the esptool process and
 * installing the embedded Python.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriNo;

namespace ObriNo.Tests;

/// <summary>Run through stubs/run: esptool and the board are its stand-ins. These share the Python folder.</summary>
[Collection("Python")]
public class FlashTests
{
    /// <summary>
    /// The board is an empty file named after the firmware folder; its path is what the flash call
    /// gets as the port.
    /// </summary>
    private static (string folder, string board) NewBoard()
    {
        string folder = Path.Combine(Path.GetTempPath(), "obrino-flash-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string board = folder + ".board";
        File.WriteAllBytes(board, Array.Empty<byte>());
        return (folder, board);
    }

    [Fact]
    public async Task PythonAndEsptool_AreFoundAndEsptoolInstalls()
    {
        var (found, version) = await FlashUtils.CheckPythonInstallationAsync();
        Assert.True(found);
        Assert.StartsWith("Python 3", version);
        Assert.True(await FlashUtils.CheckEsptoolInstallationAsync());
        Assert.True(await new FlashUtils().InstallEsptoolAsync());
    }

    /// <summary>
    /// Only the plain ESP32 case expects the bootloader at 0x1000; the C3, S3 and C6 names, in
    /// either spelling, put it at 0x0. The last row passes no chip and writes the name into a .chip
    /// file beside the board instead.
    /// </summary>
    [Theory]
    [InlineData(null, null, 0x1000)]
    [InlineData("esp32c3", null, 0x0)]
    [InlineData("esp32s3", null, 0x0)]
    [InlineData("esp32-c6", null, 0x0)]
    [InlineData(null, "ESP32-C3", 0x0)]
    public async Task Flash_PutsEachFileAtItsAddress(string? chip, string? boardChip, int bootloaderAddress)
    {
        var (folder, board) = NewBoard();
        if (boardChip != null) File.WriteAllText(board + ".chip", boardChip);
        var files = FirmwareTests.MakeFirmwareFolder(folder, 100, 3000, 200, 9000);
        var utils = new FlashUtils();
        var percentages = new List<int>();
        utils.PercentageUpdated += (_, p) => percentages.Add(p);

        Assert.True(await utils.FlashEsp32Async(board, folder, chip));

        byte[] flash = File.ReadAllBytes(board);
        // After flashing, the board file is expected to hold a full 4 MiB image.
        Assert.Equal(4 * 1024 * 1024, flash.Length);
        foreach (var (name, address) in new[] { ("bootloader.bin", bootloaderAddress), ("partitions.bin", 0x8000), ("boot_app0.bin", 0xe000), ("firmware.bin", 0x10000) })
            Assert.Equal(files[name], flash.AsSpan(address, files[name].Length).ToArray());
        // 0x10000 + 9000 is the first byte past firmware.bin, which is expected to read 0xFF as
        // erased flash.
        Assert.Equal(0xFF, flash[0x10000 + 9000]);
        Assert.Equal(100, percentages.Last());
        Directory.Delete(folder, true);
        File.Delete(board);
        File.Delete(board + ".chip");
    }

    [Fact]
    public async Task Flash_RefusesAPortNameBeforeEsptoolRuns()
    {
        // A port name carrying a semicolon and a second command; the call must fail with the
        // invalid-name message before any erase step is reported.
        string port = "COM3; reboot";
        var (folder, board) = NewBoard();
        FirmwareTests.MakeFirmwareFolder(folder, 1, 1, 1, 1);
        var utils = new FlashUtils();
        var messages = new List<string>();
        utils.ProgressUpdated += (_, m) => messages.Add(m);

        Assert.False(await utils.FlashEsp32Async(port, folder));
        Assert.Contains("Invalid chip type or port name.", messages);
        Assert.DoesNotContain("Erasing flash...", messages);
        Directory.Delete(folder, true);
        File.Delete(board);
    }

    [Fact]
    public async Task Flash_ToAMissingBoard_Fails()
    {
        var (folder, board) = NewBoard();
        FirmwareTests.MakeFirmwareFolder(folder, 1, 1, 1, 1);
        // Deleting the board file leaves a port path that names nothing.
        File.Delete(board);

        Assert.False(await new FlashUtils().FlashEsp32Async(board, folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task CancelledFlash_FailsAndEndsEsptool()
    {
        var (folder, board) = NewBoard();
        // A 1,000,000-byte firmware.bin keeps the write phase long enough to report "Writing at",
        // so the handler cancels mid-write.
        FirmwareTests.MakeFirmwareFolder(folder, 1, 1, 1, 1_000_000);
        var utils = new FlashUtils();
        var cancel = new CancellationTokenSource();
        utils.ProgressUpdated += (_, m) => { if (m.StartsWith("Writing at")) cancel.Cancel(); };

        Assert.False(await utils.FlashEsp32Async(board, folder, null, cancel.Token));

        // Scans each /proc entry's cmdline for the board path to see whether an esptool process is
        // still alive; unreadable entries count as not matching.
        bool EsptoolRuns() => Directory.GetDirectories("/proc").Any(p =>
        {
            try { return File.ReadAllText(Path.Combine(p, "cmdline")).Contains(board); } catch { return false; }
        });
        // Polls up to ten times, 100 ms apart, giving the process about a second to exit after
        // cancellation.
        for (int i = 0; i < 10 && EsptoolRuns(); i++) await Task.Delay(100);
        Assert.False(EsptoolRuns());
        Directory.Delete(folder, true);
        File.Delete(board);
    }

    [Fact]
    public async Task OneClickSetup_InstallsTheEmbeddedPython()
    {
        // Where the embedded Python is expected to be installed; finally deletes it even when an
        // assertion fails, so the next run starts without it.
        string embedded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReworkPro", "Python");
        try
        {
            Assert.True(await new FlashUtils().InstallPythonAndDependenciesAsync());

            Assert.True(File.Exists(Path.Combine(embedded, "python.exe")));
            Assert.Contains("import site", File.ReadAllLines(Path.Combine(embedded, "python311._pth")));
            Assert.EndsWith("(Embedded)", (await FlashUtils.CheckPythonInstallationAsync()).version);
        }
        finally
        {
            if (Directory.Exists(embedded)) Directory.Delete(embedded, true);
        }
    }
}
