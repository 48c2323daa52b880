/*
 * Builds the per-user folders under the roaming ApplicationData directory where the plugin keeps
 * its data, and holds the product's display names and folder names. GetAppDataDirectory resolves
 * the shared folder and, once per process, creates it and copies a fixed list of small settings
 * files from two older product folders into it. GetPluginAppDataDirectory only creates a
 * per-module folder, with no migration. The path helpers add non-blank parts to either folder. A
 * lock and a static flag, shared by all callers, make the migration run once per process.
 */
using System;
using System.IO;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class ProductBranding
    {
        public const string ProductName = "IxdeVel Copilot for Trados Studio";
        public const string ProductShortName = "IxdeVel Copilot";
        public const string AiPolishName = "IxdeVel Copilot AI Polish";
        public const string AiQaName = "IxdeVel Copilot AI QA";
        public const string AiLqaName = "IxdeVel Copilot AI LQA";
        public const string AiExplainName = "IxdeVel Copilot AI Explain";
        public const string PublicWebsiteUrl = "https://www.plugin-vendor.example";

        public const string TmCleanerName = "IxdeVel TM Cleaner";
        public const string TmCleanerSettingsName = "IxdeVel TM Settings";
        public const string LifeSciName = "IxdeVel LifeSci Agentic Workflow";

        public const string PublicDownloadUrl = "https://www.plugin-vendor.example/download";
        public const string PublicLatestDownloadUrl = "https://www.plugin-vendor.example/download/latest";
        public const string LegacyProductName = "Trados Studio AI Helper";
        public const string AppDataFolderName = "IxdeVel Copilot for Trados Studio";
        public const string LegacyAppDataFolderName = "Trados Studio AI Helper";
        public const string AppDataRootFolderName = "IxdeVel";
        public const string SharedAppDataFolderName = "Shared";
        public const string AiPolishAppDataFolderName = "AI Polish";
        public const string AiQaAppDataFolderName = "AI QA";
        public const string TmCleanerAppDataFolderName = "TM Cleaner";
        public const string LifeSciAppDataFolderName = "LifeSci Agentic Workflow";

        /// <summary>
        /// Returns %APPDATA%\IxdeVel\Shared, creating it and copying legacy settings into it on
        /// the first call per process.
        /// </summary>
        public static string GetAppDataDirectory()
        {
            // With ApplicationData at X, the result is X\<root folder>\<shared folder>.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppDataRootFolderName,
                SharedAppDataFolderName);
            // Preparation swallows its own failures, so the returned folder may not exist if it
            // could not be created.
            EnsureSharedAppDataPrepared(dir);
            return dir;
        }

        /// <summary>
        /// Only builds the path; it neither creates nor checks the folder.
        /// </summary>
        public static string GetLegacyAppDataDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LegacyAppDataFolderName);
        }

        public static string GetPluginAppDataDirectory(string moduleFolderName)
        {
            // A null, empty or whitespace module name falls back to the shared folder name, giving
            // the same path as GetAppDataDirectory but without the legacy migration.
            var folder = string.IsNullOrWhiteSpace(moduleFolderName)
                ? SharedAppDataFolderName
                : moduleFolderName.Trim();
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppDataRootFolderName,
                folder);
            // Unlike the shared folder, this has no lock or once-flag, so every call tries
            // CreateDirectory again, which does nothing when the folder exists.
            EnsurePluginAppDataPrepared(dir);
            return dir;
        }

        public static string GetAppDataPath(params string[] parts)
        {
            // Example: GetAppDataPath("logs", "", "a.txt") gives Shared\logs\a.txt, because the
            // blank part is skipped.
            return CombinePath(GetAppDataDirectory(), parts);
        }

        public static string GetPluginAppDataPath(string moduleFolderName, params string[] parts)
        {
            return CombinePath(GetPluginAppDataDirectory(moduleFolderName), parts);
        }

        private static string CombinePath(string path, params string[] parts)
        {
            // An explicit null array returns the base path unchanged. A rooted part makes
            // Path.Combine drop everything before it.
            if (parts == null)
                return path;
            foreach (var part in parts)
            {
                if (!string.IsNullOrWhiteSpace(part))
                    path = Path.Combine(path, part);
            }

            return path;
        }

        private static void EnsureSharedAppDataPrepared(string currentPath)
        {
            // The lock makes the check and the setting of the flag atomic, so two threads cannot
            // both run the migration.
            lock (SyncRoot)
            {
                if (_sharedAppDataPrepared)
                    return;

                try
                {
                    Directory.CreateDirectory(currentPath);

                    foreach (var legacyDir in GetLegacyMigrationRoots())
                    {
                        // A legacy root that equals the target, ignoring case, is skipped so files
                        // are never copied onto themselves.
                        if (!string.Equals(currentPath, legacyDir, StringComparison.OrdinalIgnoreCase) &&
                            Directory.Exists(legacyDir))
                        {
                            CopyKnownLegacyRootFiles(legacyDir, currentPath);
                        }
                    }
                }
                catch
                {
                    // Product migration must never block the Trados plugin from starting.
                }

                // The flag is set even after a failure, so a failed migration is not retried until
                // the process restarts.
                _sharedAppDataPrepared = true;
            }
        }

        private static void EnsurePluginAppDataPrepared(string currentPath)
        {
            try
            {
                Directory.CreateDirectory(currentPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the current product folder and the older product folder, in that order. Because
        /// existing targets are never overwritten, a file found in the first root wins.
        /// </summary>
        private static string[] GetLegacyMigrationRoots()
        {
            var legacyTradosAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppDataFolderName);
            var legacyOldAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LegacyAppDataFolderName);
            return new[] { legacyTradosAppData, legacyOldAppData };
        }

        private static readonly object SyncRoot = new object();
        private static bool _sharedAppDataPrepared;
        /// <summary>
        /// 512 * 1024 = 524,288 bytes.
        /// </summary>
        private const long MaxLegacyRootFileMigrationBytes = 512 * 1024;
        /// <summary>
        /// Only these root-level file names are migrated. Subfolders and any other files stay
        /// behind.
        /// </summary>
        private static readonly string[] LegacyRootFilesToMigrate = new[]
        {
            "config.json",
            "api_config.json",
            "api_profiles.json",
            "style_guide_config.json",
            "llmqa_settings.json",
            "aiqa_settings.json",
            "usage_meter.json",
            "license_lease_state.json",
            "security_state.json",
            "security_events.jsonl",
            "ai_token_usage.csv",
            "ai_file_usage.csv"
        };

        private static void CopyKnownLegacyRootFiles(string sourceDir, string targetDir)
        {
            if (string.IsNullOrWhiteSpace(sourceDir) || string.IsNullOrWhiteSpace(targetDir))
                return;

            // Exceptions from here or from File.Copy reach the caller's catch, which stops the
            // migration of the remaining files and roots.
            Directory.CreateDirectory(targetDir);
            foreach (var fileName in LegacyRootFilesToMigrate)
            {
                if (string.IsNullOrWhiteSpace(fileName))
                    continue;

                var source = Path.Combine(sourceDir, fileName);
                var target = Path.Combine(targetDir, fileName);
                // A missing source is skipped, and an existing target is never replaced.
                if (!File.Exists(source) || File.Exists(target))
                    continue;

                // A 524,289-byte file is skipped, while a file of exactly 524,288 bytes is copied.
                if (new FileInfo(source).Length > MaxLegacyRootFileMigrationBytes)
                    continue;

                // With overwrite false, a target created between the check and the copy makes this
                // throw instead of replacing the file.
                File.Copy(source, target, false);
            }
        }
    }
}
