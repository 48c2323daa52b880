/*
 * Protects a translation memory before write-back, either by copying the whole .sdltm file into a
 * timestamped folder with a JSON manifest, or by writing only a manifest when a copy is not
 * practical. Both paths check the TM path, key a per-TM folder by a short hash of that path, count
 * TUs through a shared lookup helper, summarise the pending changes, and then prune older items in
 * the same per-TM folder. Full backups and lightweight records are pruned separately, told apart
 * by whether a folder holds original.sdltm. A separate static entry point ages out report folders
 * and log files. The two create methods report failures through the result object instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerBackupService
    {
        /// <summary>
        /// Default number of full-copy backup folders kept per TM by CreateBackup.
        /// </summary>
        private const int DefaultBackupsToKeep = 3;
        /// <summary>
        /// Default number of lightweight record folders kept per TM; CleanupStorageRetention also
        /// uses it as the count of log files kept.
        /// </summary>
        private const int DefaultLightweightRecordsToKeep = 50;
        /// <summary>
        /// The two mode strings are written into both the manifest and the returned result so
        /// readers can tell which kind of backup a folder holds.
        /// </summary>
        private const string FullBackupMode = "full-file";
        private const string LightweightBackupMode = "lightweight-change-record";

        /// <summary>
        /// Builds the folder, copies the file, checks the size, writes the manifest and prunes, in
        /// that order. Any exception is caught and returned as Success false with only ErrorMessage
        /// set. A folder created before the failure is left in place.
        /// </summary>
        public TmCleanerBackupResult CreateBackup(string tmPath, IReadOnlyList<TmCleanerPendingChange> operations, string pluginVersion, string userName, int backupsToKeep = DefaultBackupsToKeep)
        {
            var result = new TmCleanerBackupResult();

            try
            {
                var normalizedTmPath = NormalizeExistingFilePath(tmPath);
                var sourceInfo = new FileInfo(normalizedTmPath);
                var tmPathHash = ComputeTmPathHash(normalizedTmPath);
                // Local time with fixed-width, zero-padded fields, so ordinal name order of these
                // folders follows creation order. Cleanup relies on that.
                var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                var backupDirectory = TmCleanerStoragePaths.GetPath("Backups", tmPathHash, timestamp);
                Directory.CreateDirectory(backupDirectory);

                var backupFilePath = Path.Combine(backupDirectory, "original.sdltm");
                // With overwrite false, a second backup that lands in the same millisecond folder
                // throws instead of replacing the first copy, and the caller gets a failed result.
                File.Copy(normalizedTmPath, backupFilePath, overwrite: false);

                var backupInfo = new FileInfo(backupFilePath);
                // Verification compares only existence and byte length, not content.
                if (!backupInfo.Exists || backupInfo.Length != sourceInfo.Length)
                {
                    throw new InvalidOperationException("Backup file verification failed: copied size does not match original TM.");
                }

                // Counted from the copy, not the live TM, so the manifest describes the file
                // actually stored. The value is -1 when counting fails.
                var backupTuCount = TryCountTranslationUnitsFast(backupFilePath);

                var manifest = new TmCleanerBackupManifest
                {
                    OriginalTmPath = normalizedTmPath,
                    BackupFilePath = backupFilePath,
                    BackupMode = FullBackupMode,
                    IsFullBackup = true,
                    OriginalFileSize = sourceInfo.Length,
                    OriginalLastWriteTimeUtc = sourceInfo.LastWriteTimeUtc,
                    TranslationUnitCount = backupTuCount,
                    PluginVersion = pluginVersion ?? string.Empty,
                    UserName = userName ?? string.Empty,
                    MachineName = Environment.MachineName ?? string.Empty,
                    CreatedAtUtc = DateTime.UtcNow,
                    PendingSummary = BuildPendingSummary(operations)
                };

                var manifestPath = Path.Combine(backupDirectory, "backup-manifest.json");
                File.WriteAllText(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new System.Text.UTF8Encoding(false));

                // Pruning runs after the manifest is written. The new folder has the largest
                // timestamp name, so it is always among those kept.
                CleanupOldFullBackups(Path.Combine(TmCleanerStoragePaths.GetPath("Backups"), tmPathHash), backupsToKeep);

                result.Success = true;
                result.BackupDirectory = backupDirectory;
                result.BackupFilePath = backupFilePath;
                result.ManifestPath = manifestPath;
                result.BackupMode = FullBackupMode;
                result.IsFullBackup = true;
                result.TranslationUnitCount = backupTuCount;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Writes a lightweight change record when a full-file copy is not practical, such as locked TMs.
        /// This still records the original size, TU count, and affected TU summary without
        /// copying the whole SDLTM file.
        /// </summary>
        public TmCleanerBackupResult CreateLightweightRecord(string tmPath, IReadOnlyList<TmCleanerPendingChange> operations, string pluginVersion, string userName, string reason, int recordsToKeep = DefaultLightweightRecordsToKeep)
        {
            // Same flow as CreateBackup without the file copy. On failure it still sets BackupMode
            // and IsFullBackup so callers can tell which path failed.
            var result = new TmCleanerBackupResult();

            try
            {
                var normalizedTmPath = NormalizeExistingFilePath(tmPath);
                var sourceInfo = new FileInfo(normalizedTmPath);
                var tmPathHash = ComputeTmPathHash(normalizedTmPath);
                var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                // The "-light" suffix keeps names sortable after the timestamp, but cleanup tells
                // record kinds apart by the absence of original.sdltm, not by this suffix.
                var recordDirectory = TmCleanerStoragePaths.GetPath("Backups", tmPathHash, timestamp + "-light");
                Directory.CreateDirectory(recordDirectory);

                // Lightweight record intentionally does NOT copy .sdltm because the TM can be huge or locked.
                var tuCount = TryCountTranslationUnitsFast(normalizedTmPath);
                // A null, empty or whitespace reason becomes a fixed explanatory message. Any
                // other reason is stored trimmed in both the manifest and the result.
                var safeReason = string.IsNullOrWhiteSpace(reason) ? "No full SDLTM copy was created for this writeback." : reason.Trim();
                var manifest = new TmCleanerBackupManifest
                {
                    OriginalTmPath = normalizedTmPath,
                    BackupFilePath = string.Empty,
                    BackupMode = LightweightBackupMode,
                    IsFullBackup = false,
                    WarningMessage = safeReason,
                    OriginalFileSize = sourceInfo.Length,
                    OriginalLastWriteTimeUtc = sourceInfo.LastWriteTimeUtc,
                    TranslationUnitCount = tuCount,
                    PluginVersion = pluginVersion ?? string.Empty,
                    UserName = userName ?? string.Empty,
                    MachineName = Environment.MachineName ?? string.Empty,
                    CreatedAtUtc = DateTime.UtcNow,
                    PendingSummary = BuildPendingSummary(operations)
                };

                var manifestPath = Path.Combine(recordDirectory, "backup-manifest.json");
                File.WriteAllText(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new System.Text.UTF8Encoding(false));

                // Pruned separately from full backups, so up to 50 records and 3 full copies can
                // coexist under one TM folder by default.
                CleanupOldLightweightRecords(Path.Combine(TmCleanerStoragePaths.GetPath("Backups"), tmPathHash), recordsToKeep);

                result.Success = true;
                result.BackupDirectory = recordDirectory;
                result.BackupFilePath = string.Empty;
                result.ManifestPath = manifestPath;
                result.BackupMode = LightweightBackupMode;
                result.IsFullBackup = false;
                result.WarningMessage = safeReason;
                result.TranslationUnitCount = tuCount;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.BackupMode = LightweightBackupMode;
                result.IsFullBackup = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// A null list yields an empty summary and null entries are skipped. Null string fields
        /// become empty strings, and Action is stored by its enum name.
        /// </summary>
        private static List<TmCleanerBackupPendingSummary> BuildPendingSummary(IReadOnlyList<TmCleanerPendingChange> operations)
        {
            return (operations ?? new List<TmCleanerPendingChange>())
                .Where(x => x != null)
                .Select(x => new TmCleanerBackupPendingSummary
                {
                    TuId = x.TuId ?? string.Empty,
                    TuGuid = x.TuGuid ?? string.Empty,
                    Action = x.Action.ToString(),
                    Reason = x.Reason ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Trims the path and resolves it against the current directory. Both failure cases throw
        /// InvalidOperationException, which the create methods turn into ErrorMessage.
        /// </summary>
        private static string NormalizeExistingFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("TM path is empty.");
            }

            var normalized = Path.GetFullPath(path.Trim());
            if (!File.Exists(normalized))
            {
                throw new InvalidOperationException("TM file does not exist: " + normalized);
            }

            return normalized;
        }

        /// <summary>
        /// Turns the helper's try-pattern into a plain int, using -1 as the "unknown" marker stored
        /// in manifests and results.
        /// </summary>
        private static int TryCountTranslationUnitsFast(string tmPath)
        {
            if (TmCleanerFileBasedTmDuplicateLookup.TryCountTranslationUnitsFromTuId(tmPath, 0, out var count))
            {
                return count;
            }

            return -1;
        }

        public static void CleanupStorageRetention()
        {
            // Defaults: report folders older than 45 days and log files older than 30 days become
            // eligible, while the 8 newest report folders per area and the 50 newest logs are
            // always kept.
            CleanupStorageRetention(TimeSpan.FromDays(45), TimeSpan.FromDays(30), 8);
        }

        public static void CleanupStorageRetention(TimeSpan reportMaxAge, TimeSpan logMaxAge, int maxReportsToKeep)
        {
            try
            {
                CleanupOldDirectories(TmCleanerStoragePaths.GetPath("Reports", "Writeback"), reportMaxAge, maxReportsToKeep);
                CleanupOldDirectories(TmCleanerStoragePaths.GetPath("Reports", "Health"), reportMaxAge, maxReportsToKeep);
                // The log cap reuses the lightweight record constant of 50.
                CleanupOldFiles(TmCleanerStoragePaths.GetPath("Logs"), logMaxAge, DefaultLightweightRecordsToKeep);
            }
            catch
            {
                // Retention cleanup must never block TM cleaning.
            }
        }

        /// <summary>
        /// Only folders containing original.sdltm count here. A full-backup folder whose copy
        /// failed is treated as a lightweight record.
        /// </summary>
        private static void CleanupOldFullBackups(string tmBackupRoot, int backupsToKeep)
        {
            CleanupOldBackupDirectories(tmBackupRoot, backupsToKeep, directory =>
                File.Exists(Path.Combine(directory.FullName, "original.sdltm")));
        }

        private static void CleanupOldLightweightRecords(string tmBackupRoot, int recordsToKeep)
        {
            CleanupOldBackupDirectories(tmBackupRoot, recordsToKeep, directory =>
                !File.Exists(Path.Combine(directory.FullName, "original.sdltm")));
        }

        /// <summary>
        /// Keeps the newest itemsToKeep matching folders and deletes the rest recursively. For
        /// example, with keep 3 and five full-backup folders, the two with the smallest timestamp
        /// names are removed. A null include matches every folder.
        /// </summary>
        private static void CleanupOldBackupDirectories(string tmBackupRoot, int itemsToKeep, Func<DirectoryInfo, bool> include)
        {
            if (string.IsNullOrWhiteSpace(tmBackupRoot) || !Directory.Exists(tmBackupRoot))
            {
                return;
            }

            // A keep count of zero or less is raised to 1, so the newest item always survives.
            var safeKeep = Math.Max(1, itemsToKeep);
            // Ordering is by folder name, not file time, relying on the timestamp naming. ToList
            // fixes the set before anything is deleted.
            foreach (var directory in new DirectoryInfo(tmBackupRoot).GetDirectories()
                .Where(x => include == null || include(x))
                .OrderByDescending(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .Skip(safeKeep))
            {
                try
                {
                    // Delete failures, such as a locked file, are ignored. That folder stays and
                    // is offered again on the next run.
                    directory.Delete(true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A folder is deleted only if it is both beyond the newest maxToKeep by last write time
        /// and last written at or before the cutoff. For example, with 10 folders, keep 8 and 45
        /// days, only positions 9 and 10 are candidates, and each is removed only if it is at least
        /// 45 days old.
        /// </summary>
        private static void CleanupOldDirectories(string root, TimeSpan maxAge, int maxToKeep)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return;
            }

            var cutoffUtc = DateTime.UtcNow - maxAge;
            var safeKeep = Math.Max(1, maxToKeep);
            var ordered = new DirectoryInfo(root).GetDirectories()
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .ToList();

            foreach (var directory in ordered.Skip(safeKeep))
            {
                if (directory.LastWriteTimeUtc > cutoffUtc)
                {
                    continue;
                }

                try
                {
                    directory.Delete(true);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Same two-condition rule as CleanupOldDirectories, applied to files in the top level of
        /// root only. Subfolders are not examined.
        /// </summary>
        private static void CleanupOldFiles(string root, TimeSpan maxAge, int maxToKeep)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return;
            }

            var cutoffUtc = DateTime.UtcNow - maxAge;
            var safeKeep = Math.Max(1, maxToKeep);
            var ordered = new DirectoryInfo(root).GetFiles()
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .ToList();

            foreach (var file in ordered.Skip(safeKeep))
            {
                if (file.LastWriteTimeUtc > cutoffUtc)
                {
                    continue;
                }

                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Hashes the lowercased path so differently cased spellings of one path share a backup
        /// folder. The key is the first 16 hex characters, meaning 8 bytes of the SHA-256 digest,
        /// lowercased.
        /// </summary>
        private static string ComputeTmPathHash(string tmPath)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes((tmPath ?? string.Empty).ToLowerInvariant());
                var hash = sha.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 16).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Prefers the TM's own direction and otherwise asks for the first supported direction. It
        /// throws when neither yields a value.
        /// </summary>
        private static ITranslationMemoryLanguageDirection ResolveLanguageDirection(FileBasedTranslationMemory tm)
        {
            if (tm.LanguageDirection != null)
            {
                return tm.LanguageDirection;
            }

            if (tm.SupportedLanguageDirections != null && tm.SupportedLanguageDirections.Count > 0)
            {
                var resolved = tm.GetLanguageDirection(tm.SupportedLanguageDirections[0]);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            throw new InvalidOperationException("Unable to resolve TM language direction.");
        }
    }
}
