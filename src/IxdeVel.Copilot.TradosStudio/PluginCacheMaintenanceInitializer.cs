/*
 * After the host starts, waits ten seconds on a background task and then deletes older copies of
 * this plugin from the plugin cache, both packaged .sdlplugin files and unpacked folders, while
 * sparing the copy that is currently running. It works out where it runs from by walking up from
 * the assembly's folder to a folder directly under "Unpacked", and takes the plugin root as two
 * levels above that. Names are matched after normalization, so differences in case, punctuation or
 * a trailing suffix still count as the same plugin, and a fixed set of legacy names is also
 * removed. Failures are written to the debug log rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;

namespace IxdeVel.Copilot.TradosStudio
{
    [ApplicationInitializer]
    public sealed class PluginCacheMaintenanceInitializer : IApplicationInitializer
    {
        /// <summary>
        /// Returns at once; the work runs on a thread-pool task that nobody awaits, so the catch
        /// inside it is what stops any exception from going unobserved.
        /// </summary>
        public void Execute()
        {
            Task.Run(async () =>
            {
                try
                {
                    // ConfigureAwait(false) lets the cleanup continue on any pool thread instead
                    // of the caller's context.
                    await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                    CleanCurrentPluginCaches();
                }
                catch (Exception ex)
                {
                    TryLog("[CacheCleanup] Deferred cleanup failed: " + ex.Message);
                }
            });
        }

        private static void CleanCurrentPluginCaches()
        {
            var assembly = Assembly.GetExecutingAssembly();
            string assemblyPath = assembly.Location;
            // Example: an assembly at C:\X\Plugins\Unpacked\MyPlugin\a.dll gives
            // C:\X\Plugins\Unpacked\MyPlugin here and C:\X\Plugins as the root.
            string currentUnpackedDirectory = FindContainingUnpackedDirectory(assemblyPath);
            string pluginRoot = ResolvePluginRoot(assemblyPath, currentUnpackedDirectory);
            // Without a root there is nowhere known to clean, so nothing is deleted.
            if (string.IsNullOrWhiteSpace(pluginRoot))
            {
                return;
            }

            string pluginName = ResolvePluginName(assembly);
            if (string.IsNullOrWhiteSpace(pluginName))
            {
                return;
            }

            // The package name is derived from the running unpacked folder so that CleanPackages
            // skips the matching file.
            string currentPackageName = ResolveCurrentPackageName(pluginName, currentUnpackedDirectory);
            CleanPackages(Path.Combine(pluginRoot, "Packages"), pluginName, currentPackageName);
            CleanUnpackedDirectories(Path.Combine(pluginRoot, "Unpacked"), pluginName, currentUnpackedDirectory);
        }

        /// <summary>
        /// Uses the first non-blank value of Product, then Title, trimmed, and falls back to the
        /// simple assembly name.
        /// </summary>
        private static string ResolvePluginName(Assembly assembly)
        {
            var product = assembly
                .GetCustomAttributes(typeof(AssemblyProductAttribute), false)
                .OfType<AssemblyProductAttribute>()
                .Select(x => x.Product)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(product))
            {
                return product.Trim();
            }

            var title = assembly
                .GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                .OfType<AssemblyTitleAttribute>()
                .Select(x => x.Title)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title.Trim();
            }

            return assembly.GetName().Name;
        }

        /// <summary>
        /// Example: a current folder named "MyPlugin" gives "MyPlugin.sdlplugin". If the folder is
        /// blank or DirectoryInfo throws, the plugin name is used instead.
        /// </summary>
        private static string ResolveCurrentPackageName(string pluginName, string currentUnpackedDirectory)
        {
            if (!string.IsNullOrWhiteSpace(currentUnpackedDirectory))
            {
                try
                {
                    string directoryName = new DirectoryInfo(currentUnpackedDirectory).Name;
                    if (!string.IsNullOrWhiteSpace(directoryName))
                    {
                        return directoryName + ".sdlplugin";
                    }
                }
                catch
                {
                }
            }

            return pluginName + ".sdlplugin";
        }

        /// <summary>
        /// With a known unpacked folder, the root is its grandparent, that is, the parent of
        /// "Unpacked". Otherwise it walks up from the assembly folder to the nearest folder named
        /// "Plugins", ignoring case.
        /// </summary>
        private static string ResolvePluginRoot(string assemblyPath, string currentUnpackedDirectory)
        {
            if (!string.IsNullOrWhiteSpace(currentUnpackedDirectory))
            {
                DirectoryInfo unpackedInfo = Directory.GetParent(currentUnpackedDirectory);
                if (unpackedInfo != null && unpackedInfo.Parent != null)
                {
                    return unpackedInfo.Parent.FullName;
                }

                // If the grandparent does not exist, an empty root makes the caller stop without
                // deleting anything.
                return string.Empty;
            }

            var directory = new DirectoryInfo(Path.GetDirectoryName(assemblyPath) ?? string.Empty);
            while (directory != null)
            {
                if (string.Equals(directory.Name, "Plugins", StringComparison.OrdinalIgnoreCase))
                {
                    return directory.FullName;
                }

                directory = directory.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first ancestor whose parent is named "Unpacked". An assembly nested deeper,
        /// such as Unpacked\MyPlugin\bin\a.dll, therefore still resolves to Unpacked\MyPlugin.
        /// Returns empty when there is no such ancestor.
        /// </summary>
        private static string FindContainingUnpackedDirectory(string assemblyPath)
        {
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                return string.Empty;
            }

            var directory = new DirectoryInfo(Path.GetDirectoryName(assemblyPath) ?? string.Empty);
            while (directory != null && directory.Parent != null)
            {
                if (string.Equals(directory.Parent.Name, "Unpacked", StringComparison.OrdinalIgnoreCase))
                {
                    return directory.FullName;
                }

                directory = directory.Parent;
            }

            return string.Empty;
        }

        private static void CleanPackages(string packageDirectory, string pluginName, string currentPackageName)
        {
            if (string.IsNullOrWhiteSpace(packageDirectory) || !Directory.Exists(packageDirectory))
            {
                return;
            }

            // Only top-level files are scanned; subfolders of Packages are left alone.
            foreach (string packagePath in Directory.GetFiles(packageDirectory, "*.sdlplugin"))
            {
                string fileName = Path.GetFileName(packagePath);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                // The running package is matched by exact file name, ignoring case, before any
                // identity test.
                if (string.Equals(fileName, currentPackageName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (IsSamePluginIdentity(fileNameWithoutExtension, pluginName) || IsLegacyAllInOneIdentity(fileNameWithoutExtension))
                {
                    TryDeleteFile(packagePath);
                }
            }
        }

        private static void CleanUnpackedDirectories(string unpackedDirectory, string pluginName, string currentUnpackedDirectory)
        {
            if (string.IsNullOrWhiteSpace(unpackedDirectory) || !Directory.Exists(unpackedDirectory))
            {
                return;
            }

            // Both sides go through SafeFullPath, so a trailing separator or a relative spelling
            // cannot hide the running folder from the skip test below.
            string currentFullPath = SafeFullPath(currentUnpackedDirectory);
            foreach (string directoryPath in Directory.GetDirectories(unpackedDirectory))
            {
                string fullPath = SafeFullPath(directoryPath);
                // Paths that cannot be resolved are skipped rather than risked.
                if (string.IsNullOrWhiteSpace(fullPath) || string.Equals(fullPath, currentFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string directoryName = Path.GetFileName(directoryPath);
                if (IsSamePluginIdentity(directoryName, pluginName) || IsLegacyAllInOneIdentity(directoryName))
                {
                    // The Unpacked folder is passed as the boundary that the deletion must stay
                    // inside.
                    TryDeleteDirectory(fullPath, unpackedDirectory);
                }
            }
        }

        /// <summary>
        /// Example: the plugin "IxdeVel Copilot" matches "IxdeVel.Copilot" and "IxdeVel.Copilot
        /// (2)", whose normalized form starts with "ixdevel copilot ". It does not match
        /// "IxdeVel.CopilotX", because a space after the name is required.
        /// </summary>
        private static bool IsSamePluginIdentity(string candidate, string pluginName)
        {
            string normalizedCandidate = NormalizePluginIdentity(candidate);
            string normalizedPluginName = NormalizePluginIdentity(pluginName);
            return string.Equals(normalizedCandidate, normalizedPluginName, StringComparison.Ordinal)
                || normalizedCandidate.StartsWith(normalizedPluginName + " ", StringComparison.Ordinal);
        }

        /// <summary>
        /// These names are removed whatever the current plugin name is. Three of them match by
        /// prefix and one must match exactly.
        /// </summary>
        private static bool IsLegacyAllInOneIdentity(string candidate)
        {
            string normalized = NormalizePluginIdentity(candidate);
            return normalized.StartsWith("ixdevel copilot for trados studio", StringComparison.Ordinal)
                || normalized.Equals("ixdevel copilot tradosstudio", StringComparison.Ordinal)
                || normalized.StartsWith("trados studio ai helper", StringComparison.Ordinal)
                || normalized.StartsWith("trados studio ai hepler", StringComparison.Ordinal);
        }

        /// <summary>
        /// Lowercases, keeps letters and digits only, and turns each run of other characters into
        /// one space, with no leading or trailing space. For example "IxdeVel.Copilot_TradosStudio
        /// (2)" becomes "ixdevel copilot tradosstudio 2".
        /// </summary>
        private static string NormalizePluginIdentity(string name)
        {
            string candidate = name ?? string.Empty;
            var sb = new System.Text.StringBuilder(candidate.Length);
            // Starting as true means leading separators add no space. Trim then drops the single
            // trailing space that a name ending in punctuation leaves.
            bool lastWasSeparator = true;
            foreach (char c in candidate)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                    lastWasSeparator = false;
                }
                else if (!lastWasSeparator)
                {
                    sb.Append(' ');
                    lastWasSeparator = true;
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Never throws. Both success and failure are logged, and a file that has already gone is
        /// silently ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    TryLog("[CacheCleanup] Removed stale plugin package: " + path);
                }
            }
            catch (Exception ex)
            {
                TryLog("[CacheCleanup] Could not remove stale plugin package: " + path + " -> " + ex.Message);
            }
        }

        private static void TryDeleteDirectory(string path, string allowedRoot)
        {
            try
            {
                string fullPath = SafeFullPath(path);
                string fullAllowedRoot = SafeFullPath(allowedRoot);
                // Requiring the root plus a separator means the root itself and a sibling such as
                // "Unpacked2" can never pass the check.
                if (string.IsNullOrWhiteSpace(fullPath)
                    || string.IsNullOrWhiteSpace(fullAllowedRoot)
                    || !fullPath.StartsWith(fullAllowedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || !Directory.Exists(fullPath))
                {
                    return;
                }

                // The deletion is recursive, which is why the containment check above comes first.
                Directory.Delete(fullPath, true);
                TryLog("[CacheCleanup] Removed stale unpacked plugin cache: " + fullPath);
            }
            catch (Exception ex)
            {
                TryLog("[CacheCleanup] Could not remove stale unpacked plugin cache: " + path + " -> " + ex.Message);
            }
        }

        /// <summary>
        /// Returns empty for blank input or when GetFullPath throws. Trailing separators are
        /// trimmed so that "C:\a\" and "C:\a" compare equal.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path)
                    ? string.Empty
                    : Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Any error raised by logging is swallowed, so logging can never interrupt or fail the
        /// cleanup.
        /// </summary>
        private static void TryLog(string message)
        {
            try
            {
                LocalLogger.AppendDebugLog(message ?? string.Empty);
            }
            catch
            {
            }
        }
    }
}
