// Example for the library: packs a firmware folder into <folder>.fw (the file the flash window's
// Select button takes), unpacks it for flashing and flashes it, printing progress.
// Usage: FlashFirmware <firmware folder> <port> [chip]
using System;
using System.IO;
using ObriNo;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: FlashFirmware <firmware folder> <port> [chip]");
    return 2;
}

string folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
string fwFile = folder + ".fw";
File.WriteAllText(fwFile, new FirmwarePacker(folder).GetCompactedFile());
Console.WriteLine($"Packed {folder} into {fwFile}");

var flasher = new FlashUtils();
flasher.ProgressUpdated += (_, message) => Console.WriteLine(message);
flasher.PercentageUpdated += (_, percent) => Console.WriteLine($"[{percent}%]");
try
{
    string flashFolder = FlashUtils.ExtractFirmwareFiles(fwFile);
    return await flasher.FlashEsp32Async(args[1], flashFolder, args.Length > 2 ? args[2] : null) ? 0 : 1;
}
finally
{
    FlashUtils.CleanupTempFiles();
}
