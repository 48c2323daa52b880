/*
 * Works out the folder where TM Cleaner stores its files and lets callers save or clear a custom
 * folder. SetConfiguredRootDirectory writes the custom folder to both the user and the process
 * environment, so ResolveRootDirectory and GetPath see it straight away. When no custom folder is
 * set, they fall back to roaming AppData and then the add-in folder. Every configured path goes
 * through NormalizeDirectory, which makes it absolute and strips trailing separators.
 */
using System;
using System.IO;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// IxdeVel.TmCleaner 专用存储路径。
    /// </summary>
    internal static class TmCleanerStoragePaths
    {
        internal const string StorageRootEnvironmentVariable = "IXDEVEL_TM_CLEANER_STORAGE_DIR";
        private const string ProductRootFolderName = "IxdeVel";
        private const string ModuleFolderName = "TM Cleaner";
        /// <summary>
        /// Precedence: environment variable, then roaming AppData under IxdeVel\TM Cleaner, then
        /// the add-in's base folder.
        /// </summary>
        internal static string ResolveRootDirectory()
        {
            var configured = Environment.GetEnvironmentVariable(StorageRootEnvironmentVariable);

            if (!string.IsNullOrWhiteSpace(configured))
            {
                return NormalizeDirectory(configured);
            }

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (!string.IsNullOrWhiteSpace(appData))
            {
                return Path.Combine(appData, ProductRootFolderName, ModuleFolderName);
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModuleFolderName);
        }

        internal static void SetConfiguredRootDirectory(string value)
        {
            // A blank value becomes null, and passing null to SetEnvironmentVariable deletes the
            // variable, so an empty entry clears the custom root.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? null
                : NormalizeDirectory(value);

            if (!string.IsNullOrWhiteSpace(normalized))
            {
                // The directory is created before anything is saved, so if creation throws, the
                // environment is left unchanged.
                Directory.CreateDirectory(normalized);
            }

            // The user-level write lasts into later sessions but does not reach this running
            // process, so the process-level write follows.
            Environment.SetEnvironmentVariable(StorageRootEnvironmentVariable, normalized, EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable(StorageRootEnvironmentVariable, normalized);
        }

        internal static string GetConfiguredRootDirectory()
        {
            var configured = Environment.GetEnvironmentVariable(StorageRootEnvironmentVariable);

            if (!string.IsNullOrWhiteSpace(configured))
            {
                return NormalizeDirectory(configured);
            }

            // Unlike ResolveRootDirectory, this returns an empty string instead of a fallback
            // folder when nothing is set.
            var saved = Environment.GetEnvironmentVariable(StorageRootEnvironmentVariable, EnvironmentVariableTarget.User);

            return string.IsNullOrWhiteSpace(saved) ? string.Empty : NormalizeDirectory(saved);
        }

        internal static string NormalizeConfiguredRootDirectory(string value)
        {
            return NormalizeDirectory(value);
        }

        internal static string GetPath(params string[] parts)
        {
            var path = ResolveRootDirectory();

            if (parts == null)
            {
                return path;
            }

            foreach (var part in parts)
            {
                // Blank parts are skipped, so GetPath("logs", "", "run.txt") yields
                // root\logs\run.txt.
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                path = Path.Combine(path, part);
            }

            return path;
        }

        private static string NormalizeDirectory(string value)
        {
            var text = (value ?? string.Empty).Trim();

            if (text.Length == 0)
            {
                // This is reached only for blank input, and ResolveRootDirectory passes only
                // non-blank text here, so the two methods cannot call each other in a loop.
                return ResolveRootDirectory();
            }

            try
            {
                // GetFullPath resolves relative text against the current directory. If it throws,
                // for example on illegal characters, the trimmed raw text is returned instead.
                return Path.GetFullPath(text).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return text.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }
    }
}
