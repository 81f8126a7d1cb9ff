/*
 * Checks the firmware round trip: a folder of four .bin files is packed into one string, then read
 * back per file or unpacked into a temporary flash folder. Packing and extraction must refuse
 * missing files and a cut-short pack. The directory copy and the ini settings store are also
 * covered. MakeFirmwareFolder is shared with the flash tests, which build the folders they flash
 * with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObriNo;

namespace ObriNo.Tests;

public class FirmwareTests
{
    /// <summary>
    /// Sizes passed to MakeFirmwareFolder map to these names in this order, so the third size is
    /// for partitions.bin.
    /// </summary>
    public static readonly string[] BinFiles = { "boot_app0.bin", "bootloader.bin", "partitions.bin", "firmware.bin" };

    /// <summary>Makes a firmware folder of four random .bin files of the given sizes.</summary>
    public static Dictionary<string, byte[]> MakeFirmwareFolder(string folder, params int[] sizes)
    {
        Directory.CreateDirectory(folder);
        var files = new Dictionary<string, byte[]>();
        // sizes needs at least as many entries as BinFiles, or the indexing throws; any extra
        // sizes are ignored.
        for (int i = 0; i < BinFiles.Length; i++)
        {
            files[BinFiles[i]] = new byte[sizes[i]];
            Random.Shared.NextBytes(files[BinFiles[i]]);
            File.WriteAllBytes(Path.Combine(folder, BinFiles[i]), files[BinFiles[i]]);
        }
        return files;
    }

    /// <summary>
    /// A fresh GUID-named path under the temp folder, not created here, so tests don't collide.
    /// </summary>
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), "obrino-test-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void PackedFolder_GivesEveryFileBackByteForByte()
    {
        var folder = NewFolder();
        // The zero size checks that an empty partitions.bin still comes back as an empty array.
        var files = MakeFirmwareFolder(folder, 16, 300, 0, 5000);

        string packed = new FirmwarePacker(folder).GetCompactedFile();

        foreach (var (name, data) in files)
            Assert.Equal(data, FirmwarePacker.ExtractFile(packed, name));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PackerAndExtractor_RefuseWhatIsMissingOrCutShort()
    {
        var folder = NewFolder();
        Assert.Throws<DirectoryNotFoundException>(() => new FirmwarePacker(folder));

        MakeFirmwareFolder(folder, 4, 4, 4, 4);
        // Packed while all four files exist, so the string stays usable after the folder is
        // deleted below.
        string packed = new FirmwarePacker(folder).GetCompactedFile();
        File.Delete(Path.Combine(folder, "partitions.bin"));
        Assert.Throws<FileNotFoundException>(() => new FirmwarePacker(folder));
        Directory.Delete(folder, true);

        Assert.Throws<FileNotFoundException>(() => FirmwarePacker.ExtractFile(packed, "nvs.bin"));
        // Dropping the last four characters cuts the pack short, which extraction must report as
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => FirmwarePacker.ExtractFile(packed[..^4], "firmware.bin"));
    }

    [Fact]
    public void PackedFile_IsUnpackedForFlashingAndCleanedUp()
    {
        var folder = NewFolder();
        var files = MakeFirmwareFolder(folder, 10, 20, 30, 40);
        string fw = folder + ".fw";
        File.WriteAllText(fw, new FirmwarePacker(folder).GetCompactedFile());

        string flashFolder = FlashUtils.ExtractFirmwareFiles(fw);
        foreach (var (name, data) in files)
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(flashFolder, name)));

        FlashUtils.CleanupTempFiles();
        // Cleanup is expected to remove the whole extracted folder, not just its files.
        Assert.False(Directory.Exists(flashFolder));
        Directory.Delete(folder, true);
        File.Delete(fw);
    }

    [Fact]
    public void CopyDirectory_CopiesANestedTree()
    {
        var source = NewFolder();
        var dest = NewFolder();
        Directory.CreateDirectory(Path.Combine(source, "a", "b"));
        File.WriteAllText(Path.Combine(source, "top.txt"), "top");
        File.WriteAllText(Path.Combine(source, "a", "b", "deep.txt"), "deep");

        IOUtils.CopyDirectory(source, dest, false);

        Assert.Equal("top", File.ReadAllText(Path.Combine(dest, "top.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(dest, "a", "b", "deep.txt")));
        Directory.Delete(source, true);
        Directory.Delete(dest, true);
    }

    [Fact]
    public void IniSettings_AreSavedAndLoadedAgain()
    {
        // A relative name: the cleanup below deletes it under the roaming application data folder,
        // where the settings file is expected to land.
        string directory = "obrino-test-" + Guid.NewGuid().ToString("N");
        var settings = new IniSettings(directory, "settings.ini");
        settings.Set("port", "COM3", "Flash");
        // Setting the same key twice in one section keeps the last value, so COM4 is read back.
        settings.Set("port", "COM4", "Flash");
        settings.Save();

        var reopened = new IniSettings(directory, "settings.ini");
        Assert.Equal("COM4", reopened.Load("port", "Flash"));
        // A key that was never set loads as null.
        Assert.Null(reopened.Load("chip", "Flash"));
        Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), directory), true);
    }
}
