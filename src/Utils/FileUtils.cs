/*
 * Directory helpers. The three finders are lazy iterators that yield nothing when the folder is
 * missing. The move helpers copy and then delete, warning and returning early when the source is
 * missing or the destination is in the way.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Skins.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// This checks immediate subfolders only: with A/manifest.json and an empty B/, it yields
        /// only A's file.
        /// </summary>
        public static IEnumerable<string> FileInEachSubdirectory(string dir, string fileName)
        {
            if (!Directory.Exists(dir))
                yield break;

            foreach (var dirInfo in Directory.EnumerateDirectories(dir))
            {
                var filePath = Path.Combine(dirInfo, fileName);
                if (File.Exists(filePath))
                    yield return filePath;
            }
        }

        public static IEnumerable<string> FilesWithExtensionRecursive(string dir, string extension)
        {
            if (!Directory.Exists(dir))
                yield break;

            // "png" and ".png" both become the pattern "*.png".
            var normalizedExtension = extension.StartsWith('.') ? extension : $".{extension}";

            foreach (var file in Directory.EnumerateFiles(dir, $"*{normalizedExtension}", SearchOption.AllDirectories))
                yield return file;
        }

        public static IEnumerable<string> FilesWithExtension(string dir, string extension)
        {
            if (!Directory.Exists(dir))
                yield break;

            // A blank extension yields nothing instead of matching every file.
            if (string.IsNullOrWhiteSpace(extension))
                yield break;

            var normalizedExtension = extension.StartsWith('.') ? extension : $".{extension}";

            foreach (var file in Directory.EnumerateFiles(dir, $"*{normalizedExtension}", SearchOption.TopDirectoryOnly))
                yield return file;
        }

        /// <summary>
        /// The existing destination is removed only when overwrite is true. The source is deleted
        /// only after File.Copy returns, so a failed copy leaves it in place.
        /// </summary>
        public static void MoveFile(string sourcePath, string destPath, bool overwrite = false)
        {
            if (!File.Exists(sourcePath))
            {
                Logger.Warn($"[FileUtils] Source file does not exist: {sourcePath}");
                return;
            }

            if (File.Exists(destPath))
            {
                if (overwrite)
                    File.Delete(destPath);
                else
                {
                    Logger.Warn($"[FileUtils] Destination file already exists: {destPath}");
                    return;
                }
            }

            File.Copy(sourcePath, destPath);
            File.Delete(sourcePath);
        }

        /// <summary>
        /// When overwrite is true, the whole destination tree is deleted first; when it is false
        /// and the destination exists, nothing is moved.
        /// </summary>
        public static void MoveDirectory(string sourceDir, string destDir, bool overwrite = false)
        {
            if (!Directory.Exists(sourceDir))
            {
                Logger.Warn($"[FileUtils] Source directory does not exist: {sourceDir}");
                return;
            }

            if (Directory.Exists(destDir))
            {
                if (overwrite)
                    Directory.Delete(destDir, true);
                else
                {
                    Logger.Warn($"[FileUtils] Destination directory already exists: {destDir}");
                    return;
                }
            }

            Directory.CreateDirectory(destDir);

            foreach (var file in Directory.EnumerateFiles(sourceDir))
            {
                var destFilePath = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFilePath);
                File.Delete(file);
            }

            foreach (var subdir in Directory.EnumerateDirectories(sourceDir))
            {
                var destSubDir = Path.Combine(destDir, Path.GetFileName(subdir));
                // Each subfolder target lies inside the freshly created destDir, so it does not
                // exist yet.
                MoveDirectory(subdir, destSubDir, overwrite);
            }

            // This non-recursive delete succeeds only because every file and subfolder has already
            // been moved out above.
            Directory.Delete(sourceDir);
        }
    }
}
