/*
 * Installs every skin package found directly in the skins folder, one at a time, through a shared
 * staging folder. For each package, Unpack wipes and recreates the staging folder and extracts the
 * zip into it. StagingNormalize then renames each group folder to the GUID in its manifest, and
 * the remaining groups are moved into the skins folder before the package file is deleted. Because
 * every Unpack clears staging first, a package's groups must be moved before the next package is
 * unpacked. During a reload, ReportProgressOrYield shows progress on the DevUI center display, and
 * the coroutine yields one frame before each step.
 */
using Skins.Utils;
using Skins.Manifest;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Linq;

namespace Skins
{
    using DevUI = UI.DevUI;

    public class SkinPackageManager
    {
        /// <summary>
        /// Packages are matched only at the top level of the skins folder, so a package file inside
        /// a subfolder is never installed.
        /// </summary>
        public const string SkinPackageExtension = ".skinspkg";

        /// <summary>
        /// The coroutine yields only when ReportProgressOrYield returns true, which happens during
        /// a reload; otherwise the whole install runs inside the first MoveNext call.
        /// </summary>
        public static IEnumerator InstallAll()
        {
            // The list is built before the loop, so its count stays fixed while package files are
            // deleted inside the loop.
            List<string> pkgFiles = [.. FileUtils.FilesWithExtension(Data.ModData.SkinsFolder, SkinPackageExtension)];
            int pkgFileCount = pkgFiles.Count;
            // Returning here means the center display is not switched on and the staging folder is
            // not touched when there are no packages.
            if (pkgFileCount == 0)
                yield break;

            if (SkinManager.InReload)
            {
                // The display is turned on and one frame passes before the first progress text is
                // written.
                DevUI.Instance?.SetCenterDisplayActive(true);
                yield return null;
            }

            for (int i = 0; i < pkgFileCount; i++)
            {
                var pkgFile = pkgFiles[i];

                // Unpack a package of skins.
                if (ReportProgressOrYield(i, pkgFileCount, Path.GetFileName(pkgFile), Localization.Loc.T("settings.install.unpack")))
                    yield return null;
                // A package that fails to unpack is not deleted, so the next InstallAll call finds
                // and processes it again.
                if (!Unpack(pkgFile))
                {
                    Logger.Error($"[SkinPackageManager] InstallAll: failed to unpack package '{pkgFile}'.");
                    continue;
                }

                // Now assess the staging folder.
                if (ReportProgressOrYield(i, pkgFileCount, Path.GetFileName(pkgFile), Localization.Loc.T("settings.install.normalize")))
                    yield return null;
                // After this step, each group folder in staging is named after its manifest GUID,
                // or it has been deleted.
                StagingNormalize(Data.ModData.SkinsStagingFolder);

                // Assess the staging folder to ensure that there is something to install.
                string[] skinsFound = Directory.Exists(Data.ModData.SkinsStagingFolder)
                ? Directory.GetDirectories(Data.ModData.SkinsStagingFolder)
                : [];
                // The count covers every folder left in staging, including folders without a
                // manifest, which StagingNormalize skips rather than deletes.
                if (skinsFound.Length == 0)
                {
                    Logger.Error($"[SkinPackageManager] InstallAll: package '{Path.GetFileName(pkgFile)}' contained no valid skin groups after normalization, skipping.");
                    continue;
                }

                // Move the normalized package contents to the skins folder.
                if (ReportProgressOrYield(i, pkgFileCount, Path.GetFileName(pkgFile), Localization.Loc.T("settings.install.move")))
                    yield return null;
                SkinManager.MoveSkinGroups(Data.ModData.SkinsStagingFolder, Data.ModData.SkinsFolder, "AutoMove");

                Logger.Info($"[SkinPackageManager] InstallAll: successfully installed package '{pkgFile}' with {skinsFound.Length} skin groups.");
                try
                {
                    // The package is deleted only after its groups are moved; if deletion fails,
                    // the error is logged and the file is processed again on a later call.
                    File.Delete(pkgFile);
                }
                catch (Exception e)
                {
                    Logger.Error($"[SkinPackageManager] InstallAll: failed to delete package file '{pkgFile}' after installation: {e.Message}");
                }
            }

            // The staging folder from the last package is removed here. Packages skipped by
            // continue leave their staging contents, which this call or the next Unpack clears.
            CleanupStagingArea();

            if (SkinManager.InReload)
            {
                DevUI.Instance?.SetCenterDisplayActive(false);
            }
        }

        /// <summary>
        /// CreateDirectory succeeds when the folder already exists, so this returns false only when
        /// creation throws.
        /// </summary>
        static bool SetupStagingArea()
        {
            try
            {
                Directory.CreateDirectory(Data.ModData.SkinsStagingFolder);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"[SkinPackageManager] SetupStagingArea: failed to create staging directory '{Data.ModData.SkinsStagingFolder}': {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// A missing folder counts as success. The recursive delete removes everything staged, and
        /// any exception becomes a false result.
        /// </summary>
        static bool CleanupStagingArea()
        {
            if (!Directory.Exists(Data.ModData.SkinsStagingFolder))
                return true;

            try
            {
                Directory.Delete(Data.ModData.SkinsStagingFolder, true);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"[SkinPackageManager] CleanupStagingArea: failed to clear staging directory '{Data.ModData.SkinsStagingFolder}': {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clearing and then recreating the folder means extraction always starts empty, so files
        /// from an earlier package cannot mix with this one's.
        /// </summary>
        static bool Unpack(string packageFile)
        {
            if (!CleanupStagingArea())
                return false;
            if (!SetupStagingArea())
                return false;

            try
            {
                ZipFile.ExtractToDirectory(packageFile, Data.ModData.SkinsStagingFolder);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"[SkinPackageManager] Unpack: failed to unpack package '{packageFile}': {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Normalize all skin packages.
        /// </summary>
        static void StagingNormalize(string folderPath)
        {
            // A missing staging folder means there is nothing to normalize.
            if (!Directory.Exists(folderPath))
                return;

            // Handle each package dir found in folder.
            foreach (var groupDir in Directory.GetDirectories(folderPath))
            {
                // The manifest must sit directly inside the group folder. Folders without one are
                // left in staging unchanged.
                var manifestPath = Path.Combine(groupDir, SkinGroup.ManifestFileName);
                if (!File.Exists(manifestPath))
                {
                    Logger.Debug($"[SkinPackageManager] NormalizeFolder: no manifest found in '{groupDir}', skipping.");
                    continue;
                }

                var manifest = Utils.JsonUtils.DeserializeFromFile<SkinGroup>(manifestPath);
                // The GUID becomes a folder name, so it must be present and a single path segment;
                // a group failing this is deleted from staging and not installed.
                if (manifest == null || string.IsNullOrEmpty(manifest.Guid) || !IsSingleFolderName(manifest.Guid))
                {
                    Logger.Error($"[SkinPackageManager] NormalizeFolder: could not read a valid GUID from '{manifestPath}'. Unstaging folder for installation.");
                    try
                    {
                        Directory.Delete(groupDir, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"[SkinPackageManager] NormalizeFolder: failed to delete & unstage folder '{groupDir}': {e.Message}");
                    }
                    continue;
                }

                string folderName = Path.GetFileName(groupDir);
                // The comparison ignores case, so a folder "abc" whose GUID is "ABC" is left under
                // its current name.
                if (!string.Equals(folderName, manifest.Guid, StringComparison.OrdinalIgnoreCase))
                {
                    string newFolderPath = Path.Combine(folderPath, manifest.Guid);

                    // If the target name is already taken, for example by another group with the
                    // same GUID, this group is deleted instead of being merged.
                    if (Directory.Exists(newFolderPath))
                    {
                        Logger.Error($"[SkinPackageManager] NormalizeFolder: cannot rename '{folderName}' -> '{manifest.Guid}' -- a folder with that name already exists. Unstaging folder for installation.");
                        try
                        {
                            Directory.Delete(groupDir, true);
                        }
                        catch (Exception e)
                        {
                            Logger.Error($"[SkinPackageManager] NormalizeFolder: failed to delete & unstage folder '{groupDir}': {e.Message}");
                        }
                        continue;
                    }

                    try
                    {
                        // If the rename throws, the group stays in staging under its old folder
                        // name.
                        Directory.Move(groupDir, newFolderPath);
                        Logger.Info($"[SkinPackageManager] NormalizeFolder: renamed '{folderName}' -> '{manifest.Guid}'");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"[SkinPackageManager] NormalizeFolder: failed to rename '{folderName}' -> '{manifest.Guid}': {ex.Message}");
                    }
                }
            }
        }

        // A group GUID becomes a folder name directly under the staging folder.
        static bool IsSingleFolderName(string name)
        {
            // This rejects "." and "..", invalid file-name characters, either separator character
            // and rooted paths, so a value such as "../x" or "a/b" fails.
            return name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOf(Path.DirectorySeparatorChar) < 0
                && name.IndexOf(Path.AltDirectorySeparatorChar) < 0
                && !Path.IsPathRooted(name);
        }

        // Simple helper to encapsulate some of the ugliness here.
        internal static bool ReportProgressOrYield(int completed, int total, string processing, string message)
        {
            // Outside a reload, nothing is displayed and false is returned, so the caller does not
            // yield.
            if (!SkinManager.InReload)
                return false;

            // The raw string builds three lines: a localized heading, the file name in a size-24
            // tag, and a 1-based counter with an optional message. With completed 0 and total 3
            // the counter reads "1/3", while the bar set below shows 0/3 = 0, the fraction
            // finished before this item.
            string progressMessage = $"""
            {Localization.Loc.T("settings.installing")}
            <size=24>{processing}</size>
            <b>{completed + 1}/{total}</b>{(string.IsNullOrWhiteSpace(message) ? "" : " " + message)}
            """;
            DevUI.Instance?.SetCenterDisplayText(progressMessage);
            // InstallAll returns before any call when there are no packages, so total is at least
            // 1 here.
            DevUI.Instance?.SetCenterDisplayProgress((float)completed / total);
            return true;
        }
    }
}
