using System;
using System.IO;
using System.Text;

namespace ObriNo
{
    /// <summary>
    /// Firmware packer/unpacker.
    /// Combines multiple firmware files (boot_app0, bootloader, partitions, firmware)
    /// into a single compacted string with a structured format.
    /// </summary>
    public class FirmwarePacker
    {
        /// <summary>Default boot app filename</summary>
        public const string BootAppFileName = "boot_app0.bin";

        /// <summary>Default bootloader filename</summary>
        public const string BootloaderFileName = "bootloader.bin";

        /// <summary>Default partition filename</summary>
        public const string PartitionFileName = "partitions.bin";

        /// <summary>Default firmware filename</summary>
        public const string FirmwareBinFileName = "firmware.bin";

        private string firmwareDirectory;

        /// <summary>
        /// Initializes a new instance of the FirmwarePacker class.
        /// </summary>
        /// <param name="firmwareDir">Directory containing firmware files.</param>
        public FirmwarePacker(string firmwareDir)
        {
            if (!Directory.Exists(firmwareDir))
            {
                throw new DirectoryNotFoundException($"Firmware directory not found: {firmwareDir}");
            }

            firmwareDirectory = firmwareDir;

            // Ensure all required files exist
            string bootAppPath = Path.Combine(firmwareDir, BootAppFileName);
            string bootloaderPath = Path.Combine(firmwareDir, BootloaderFileName);
            string partitionPath = Path.Combine(firmwareDir, PartitionFileName);
            string firmwarePath = Path.Combine(firmwareDir, FirmwareBinFileName);

            if (!File.Exists(bootAppPath))
            {
                throw new FileNotFoundException($"Boot app file not found: {bootAppPath}");
            }

            if (!File.Exists(bootloaderPath))
            {
                throw new FileNotFoundException($"Bootloader file not found: {bootloaderPath}");
            }

            if (!File.Exists(partitionPath))
            {
                throw new FileNotFoundException($"Partition file not found: {partitionPath}");
            }

            if (!File.Exists(firmwarePath))
            {
                throw new FileNotFoundException($"Firmware bin file not found: {firmwarePath}");
            }
        }

        /// <summary>
        /// Get the raw data of the boot app file.
        /// </summary>
        /// <returns>Boot app file data as byte array.</returns>
        public byte[] GetBootAppData()
        {
            string bootAppPath = Path.Combine(firmwareDirectory, BootAppFileName);
            return File.ReadAllBytes(bootAppPath);
        }

        /// <summary>
        /// Get the raw data of the bootloader file.
        /// </summary>
        /// <returns>Bootloader file data as byte array.</returns>
        public byte[] GetBootloaderData()
        {
            string bootloaderPath = Path.Combine(firmwareDirectory, BootloaderFileName);
            return File.ReadAllBytes(bootloaderPath);
        }

        /// <summary>
        /// Get the raw data of the partition file.
        /// </summary>
        /// <returns>Partition file data as byte array.</returns>
        public byte[] GetPartitionData()
        {
            string partitionPath = Path.Combine(firmwareDirectory, PartitionFileName);
            return File.ReadAllBytes(partitionPath);
        }

        /// <summary>
        /// Get the raw data of the firmware bin file.
        /// </summary>
        /// <returns>Firmware bin file data as byte array.</returns>
        public byte[] GetFirmwareBinData()
        {
            string firmwarePath = Path.Combine(firmwareDirectory, FirmwareBinFileName);
            return File.ReadAllBytes(firmwarePath);
        }

        /// <summary>
        /// Produces a compacted string of all firmware files.
        /// Format: [file-name][length-padded-in-4-digits-hex][hex-content]
        /// </summary>
        /// <returns>Compacted string containing all firmware files.</returns>
        public string GetCompactedFile()
        {
            StringBuilder result = new StringBuilder();

            // Pack boot_app0.bin
            PackFile(result, BootAppFileName, GetBootAppData());

            // Pack bootloader.bin
            PackFile(result, BootloaderFileName, GetBootloaderData());

            // Pack partitions.bin
            PackFile(result, PartitionFileName, GetPartitionData());

            // Pack firmware.bin
            PackFile(result, FirmwareBinFileName, GetFirmwareBinData());

            return result.ToString();
        }

        private void PackFile(StringBuilder sb, string fileName, byte[] data)
        {
            // Format: [filename][length-padded-hex][hex-data]
            sb.Append('[');
            sb.Append(fileName);
            sb.Append("][");
            
            // Length padded to 4 hex digits
            sb.Append(data.Length.ToString("X4"));
            sb.Append("][");
            
            // Convert bytes to hex string
            foreach (byte b in data)
            {
                sb.Append(b.ToString("X2"));
            }
            
            sb.Append(']');
        }

        /// <summary>
        /// Extract a specific file from the compacted string.
        /// </summary>
        /// <param name="compactedData">The compacted string produced by GetCompactedFile().</param>
        /// <param name="fileName">The filename to extract (e.g., "boot_app0.bin").</param>
        /// <returns>The file content as a byte array.</returns>
        public static byte[] ExtractFile(string compactedData, string fileName)
        {
            string pattern = "[" + fileName + "][";
            int startIdx = compactedData.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            
            if (startIdx == -1)
            {
                throw new FileNotFoundException($"File '{fileName}' not found in compacted data.");
            }

            int pos = startIdx + pattern.Length;

            // Read hex length up to the closing bracket
            int lengthEnd = compactedData.IndexOf(']', pos);
            if (lengthEnd == -1)
            {
                throw new InvalidDataException($"Compacted data is corrupted for file '{fileName}'.");
            }

            int dataLength = Convert.ToInt32(compactedData.Substring(pos, lengthEnd - pos), 16);
            
            int dataStart = lengthEnd + 2; // Skip "]["
            int hexChars = dataLength * 2; // 2 hex chars per byte
            
            if (dataStart + hexChars > compactedData.Length)
            {
                throw new InvalidDataException($"Compacted data is corrupted for file '{fileName}'.");
            }

            string hexData = compactedData.Substring(dataStart, hexChars);

            // Convert hex string to bytes
            byte[] result = new byte[dataLength];
            for (int i = 0; i < dataLength; i++)
            {
                string byteHex = hexData.Substring(i * 2, 2);
                result[i] = Convert.ToByte(byteHex, 16);
            }

            return result;
        }
    }
}
