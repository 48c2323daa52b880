/*
 * Deletes stale cached copies of this plugin in the background after the application starts.
 * Execute schedules a task that waits ten seconds. CleanCurrentPluginCaches then finds the
 * unpacked folder and the plugin root of the running assembly, derives the plugin name and the
 * current package file name, and sweeps the Packages and Unpacked subfolders of that root. Entries
 * whose normalized name matches the plugin or a fixed set of older names are removed, except the
 * copy in use. Each delete is wrapped so that a failure, such as a locked file, is only logged and
 * the sweep goes on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Removes older cached packages and unpacked folders of this plugin and of its legacy identities.
    /// The worker runs after startup initialization and ignores locked files.
    /// </summary>
    [ApplicationInitializer]
    public sealed class PluginCacheMaintenanceInitializer : IApplicationInitializer
    {
        /// <summary>
        /// Returns at once; the work runs on the thread pool, and every exception is caught and
        /// logged so that none escapes from the background task.
        /// </summary>
        public void Execute()
        {
            Task.Run(async () =>
            {
                try
                {
                    // The fixed wait keeps file deletion out of the startup phase; no
                    // synchronization context is needed afterwards.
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
            // The unpacked folder is resolved first because both the plugin root and the current
            // package name are derived from it.
            string currentUnpacked = FindContainingUnpackedDirectory(assemblyPath);
            string pluginRoot = ResolvePluginRoot(assemblyPath, currentUnpacked);

            // Without a root, neither the Packages nor the Unpacked folder can be located, so
            // nothing is touched.
            if (string.IsNullOrWhiteSpace(pluginRoot))
                return;

            string pluginName = ResolvePluginName(assembly);
            if (string.IsNullOrWhiteSpace(pluginName))
                return;

            string currentPackageName = ResolveCurrentPackageName(pluginName, currentUnpacked);
            CleanPackages(Path.Combine(pluginRoot, "Packages"), pluginName, currentPackageName);
            CleanUnpackedDirectories(Path.Combine(pluginRoot, "Unpacked"), pluginName, currentUnpacked);
        }

        /// <summary>
        /// Falls back from the product attribute to the title attribute and then to the assembly's
        /// simple name; attribute values are trimmed.
        /// </summary>
        private static string ResolvePluginName(Assembly assembly)
        {
            string product = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)
                .OfType<AssemblyProductAttribute>()
                .Select(x => x.Product)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(product))
                return product.Trim();

            string title = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                .OfType<AssemblyTitleAttribute>()
                .Select(x => x.Title)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(title))
                return title.Trim();

            return assembly.GetName().Name;
        }

        /// <summary>
        /// Ties the kept package to the running copy: the unpacked folder "Foo 2.1" gives "Foo
        /// 2.1.sdlplugin". Otherwise it uses the plugin name, and errors from DirectoryInfo are
        /// swallowed.
        /// </summary>
        private static string ResolveCurrentPackageName(string pluginName, string currentUnpackedDirectory)
        {
            if (!string.IsNullOrWhiteSpace(currentUnpackedDirectory))
            {
                try
                {
                    string folder = new DirectoryInfo(currentUnpackedDirectory).Name;
                    if (!string.IsNullOrWhiteSpace(folder))
                        return folder + ".sdlplugin";
                }
                catch { }
            }

            return pluginName + ".sdlplugin";
        }

        /// <summary>
        /// Inside Unpacked\&lt;folder&gt;, the root is the parent of Unpacked, so
        /// C:\X\Plugins\Unpacked\Foo gives C:\X\Plugins. Otherwise it climbs to the nearest
        /// ancestor named Plugins, and it returns empty if neither case applies.
        /// </summary>
        private static string ResolvePluginRoot(string assemblyPath, string currentUnpackedDirectory)
        {
            if (!string.IsNullOrWhiteSpace(currentUnpackedDirectory))
            {
                var unpackedParent = Directory.GetParent(currentUnpackedDirectory);
                if (unpackedParent != null && unpackedParent.Parent != null)
                    return unpackedParent.Parent.FullName;

                // An unpacked folder too close to the drive root yields an empty root, which stops
                // the cleanup.
                return string.Empty;
            }

            var dir = new DirectoryInfo(Path.GetDirectoryName(assemblyPath) ?? string.Empty);
            while (dir != null)
            {
                if (string.Equals(dir.Name, "Plugins", StringComparison.OrdinalIgnoreCase))
                    return dir.FullName;

                dir = dir.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// Walks up from the assembly's folder and returns the first directory whose parent is
        /// named Unpacked, ignoring case, so ...\Unpacked\Foo\bin\a.dll gives ...\Unpacked\Foo.
        /// </summary>
        private static string FindContainingUnpackedDirectory(string assemblyPath)
        {
            if (string.IsNullOrWhiteSpace(assemblyPath))
                return string.Empty;

            var dir = new DirectoryInfo(Path.GetDirectoryName(assemblyPath) ?? string.Empty);
            while (dir != null && dir.Parent != null)
            {
                if (string.Equals(dir.Parent.Name, "Unpacked", StringComparison.OrdinalIgnoreCase))
                    return dir.FullName;

                dir = dir.Parent;
            }

            return string.Empty;
        }

        private static void CleanPackages(string packageDirectory, string pluginName, string currentPackageName)
        {
            if (string.IsNullOrWhiteSpace(packageDirectory) || !Directory.Exists(packageDirectory))
                return;

            foreach (string packagePath in Directory.GetFiles(packageDirectory, "*.sdlplugin"))
            {
                string fileName = Path.GetFileName(packagePath);
                string baseName = Path.GetFileNameWithoutExtension(fileName);

                // The package matching the running copy is kept, compared by exact file name
                // ignoring case.
                if (string.Equals(fileName, currentPackageName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only files that belong to this plugin or to a legacy name are deleted; packages
                // of other plugins stay.
                if (!IsSamePluginIdentity(baseName, pluginName) && !IsLegacyAllInOneIdentity(baseName))
                    continue;

                TryDeleteFile(packagePath);
            }
        }

        private static void CleanUnpackedDirectories(string unpackedDirectory, string pluginName, string currentUnpackedDirectory)
        {
            if (string.IsNullOrWhiteSpace(unpackedDirectory) || !Directory.Exists(unpackedDirectory))
                return;

            // Both sides are normalized to full paths without trailing separators, so the running
            // copy is recognized however its path was written.
            string current = SafeFullPath(currentUnpackedDirectory);

            foreach (string directory in Directory.GetDirectories(unpackedDirectory))
            {
                string safe = SafeFullPath(directory);
                string folderName = Path.GetFileName(directory);

                // Paths that cannot be resolved, and the folder this assembly runs from, are never
                // deleted.
                if (string.IsNullOrWhiteSpace(safe) ||
                    string.Equals(safe, current, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!IsSamePluginIdentity(folderName, pluginName) && !IsLegacyAllInOneIdentity(folderName))
                    continue;

                TryDeleteDirectory(safe, unpackedDirectory);
            }
        }

        /// <summary>
        /// Matches an equal normalized name or the plugin name followed by a space, so "Foo"
        /// matches "Foo 2.1" ("foo 2 1") but not "Foobar".
        /// </summary>
        private static bool IsSamePluginIdentity(string candidate, string pluginName)
        {
            string normalizedCandidate = NormalizePluginIdentity(candidate);
            string normalizedPlugin = NormalizePluginIdentity(pluginName);

            return string.Equals(normalizedCandidate, normalizedPlugin, StringComparison.Ordinal) ||
                   normalizedCandidate.StartsWith(normalizedPlugin + " ", StringComparison.Ordinal);
        }

        /// <summary>
        /// These older names match either exactly or as a prefix of the normalized candidate.
        /// </summary>
        private static bool IsLegacyAllInOneIdentity(string candidate)
        {
            string normalizedCandidate = NormalizePluginIdentity(candidate);
            return normalizedCandidate.StartsWith("ixdevel copilot for trados studio", StringComparison.Ordinal) ||
                   normalizedCandidate.Equals("ixdevel copilot tradosstudio", StringComparison.Ordinal) ||
                   normalizedCandidate.StartsWith("trados studio ai helper", StringComparison.Ordinal) ||
                   normalizedCandidate.StartsWith("trados studio ai hepler", StringComparison.Ordinal);
        }

        /// <summary>
        /// Lowercases, and turns each run of non-alphanumerics into one space.
        /// "My_Plugin--2.0" gives "my plugin 2 0"; the folder "Foo 2.1" gives "foo 2 1".
        /// </summary>
        private static string NormalizePluginIdentity(string name)
        {
            string raw = name ?? string.Empty;
            var sb = new StringBuilder(raw.Length);
            // Starting as true drops leading separators, and the final Trim removes a trailing
            // space; null input gives an empty string.
            bool lastWasSeparator = true;

            foreach (char ch in raw)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToLowerInvariant(ch));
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

        private static void TryDeleteFile(string path)
        {
            try
            {
                // A removal is logged only when the file existed; exceptions from a locked or
                // denied file are logged instead of rethrown.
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
                string safeRoot = SafeFullPath(allowedRoot);
                string safePath = SafeFullPath(path);
                // The path must lie strictly below the root plus a separator, so neither the root
                // itself nor a sibling such as "Unpacked2" can be removed by the recursive delete.
                if (string.IsNullOrWhiteSpace(safeRoot) ||
                    string.IsNullOrWhiteSpace(safePath) ||
                    !safePath.StartsWith(safeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return;

                if (Directory.Exists(safePath))
                {
                    // The delete is recursive, so the folder goes with everything in it.
                    Directory.Delete(safePath, true);
                    TryLog("[CacheCleanup] Removed stale unpacked plugin cache: " + safePath);
                }
            }
            catch (Exception ex)
            {
                TryLog("[CacheCleanup] Could not remove stale unpacked plugin cache: " + path + " -> " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the full path without trailing separators, or empty for null, whitespace or a
        /// path that GetFullPath rejects.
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
        /// A logging failure is swallowed so that logging can never make the cleanup throw.
        /// </summary>
        private static void TryLog(string message)
        {
            try { LocalLogger.AppendDebugLog(message ?? string.Empty); }
            catch { }
        }
    }
}
