using System;
using System.IO;

namespace ObriNo
{
    public class IOUtils
    {
        public static void CopyDirectory(string sourceDir, string destDir, bool overwrite)
        {
            foreach (string dirPath in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourceDir, destDir));

            foreach (string newPath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string targetPath = newPath.Replace(sourceDir, destDir);
                string? targetDir = Path.GetDirectoryName(targetPath);
                
                if (!string.IsNullOrEmpty(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                
                File.Copy(newPath, targetPath, overwrite);
            }
        }
    }
}
