/*
 * Copies a directory tree into another directory, keeping each file's path relative to the source
 * root.
 */
using System;
using System.IO;

namespace ObriNo
{
    public class IOUtils
    {
        /// <summary>
        /// Creates every subdirectory first, including empty ones, then copies each file;
        /// sourceDir\x\y.bin goes to destDir\x\y.bin. With overwrite false, File.Copy throws on an
        /// existing target, so the copy stops part way with the earlier files already written.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destDir, bool overwrite)
        {
            foreach (string dirPath in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(destDir, Path.GetRelativePath(sourceDir, dirPath)));

            foreach (string newPath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string targetPath = Path.Combine(destDir, Path.GetRelativePath(sourceDir, newPath));
                string? targetDir = Path.GetDirectoryName(targetPath);
                
                if (!string.IsNullOrEmpty(targetDir))
                {
                    // Also covers files in the source root, whose target folder is destDir itself,
                    // which the first loop never creates.
                    Directory.CreateDirectory(targetDir);
                }
                
                File.Copy(newPath, targetPath, overwrite);
            }
        }
    }
}
