/*
 * Provides a machine-wide lock on a translation memory file. The lock is a JSON sidecar next to
 * the file that records owner, machine, session and expiry. TryAcquire and Release normalize the
 * path and run their read-check-write steps inside WithMetadataLock, a named mutex derived from
 * that path, so sessions cannot interleave on the sidecar. Acquire gives up at once if the mutex
 * is held, while release waits up to five seconds. Expired sidecars are overwritten, and failures
 * surface as an error message or false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerTmLockService
    {
        /// <summary>
        /// Lock lifetime used when the caller passes no ttl.
        /// </summary>
        private static readonly TimeSpan DefaultLockTtl = TimeSpan.FromHours(2);
        private static readonly TimeSpan ReleaseMetadataLockWait = TimeSpan.FromSeconds(5);

        public TmCleanerTmLockResult TryAcquire(string tmPath, string userName, string pluginVersion, string sessionId, TimeSpan? ttl = null)
        {
            try
            {
                var normalizedTmPath = NormalizeTmPath(tmPath);
                return WithMetadataLock(normalizedTmPath, delegate
                {
                    var lockPath = BuildLockPath(normalizedTmPath);
                    var existing = ReadLock(lockPath);
                    // A live lock blocks even when it carries the caller's own session id, so
                    // re-acquiring before expiry is refused. An expired, missing or unreadable
                    // sidecar is replaced.
                    if (existing != null && existing.ExpiresAtUtc > DateTime.UtcNow)
                    {
                        return new TmCleanerTmLockResult
                        {
                            IsBlockedByActiveLock = true,
                            LockInfo = existing,
                            ErrorMessage = "TM is locked by " + existing.UserName + "@" + existing.MachineName
                                + " until " + FormatLocal(existing.ExpiresAtUtc) + "."
                        };
                    }

                    var info = new TmCleanerTmLockInfo
                    {
                        TmPath = normalizedTmPath,
                        LockPath = lockPath,
                        UserName = userName ?? string.Empty,
                        MachineName = Environment.MachineName ?? string.Empty,
                        PluginVersion = pluginVersion ?? string.Empty,
                        SessionId = string.IsNullOrWhiteSpace(sessionId) ? Guid.NewGuid().ToString("N") : sessionId.Trim(),
                        CreatedAtUtc = DateTime.UtcNow,
                        ExpiresAtUtc = DateTime.UtcNow.Add(ttl ?? DefaultLockTtl)
                    };
                    File.WriteAllText(lockPath, Newtonsoft.Json.JsonConvert.SerializeObject(info, Newtonsoft.Json.Formatting.Indented));
                    return new TmCleanerTmLockResult { Success = true, LockInfo = info };
                }, new TmCleanerTmLockResult { IsBlockedByActiveLock = true, ErrorMessage = "Another session is acquiring or releasing this TM lock." }, false);
            }
            catch (Exception ex)
            {
                return new TmCleanerTmLockResult { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Returns true when no sidecar exists. It refuses only a live lock owned by another
        /// session, compared case-insensitively, unless allowExpiredOrForeign is set. It also
        /// returns false if the mutex stays busy for five seconds or anything throws.
        /// </summary>
        public bool Release(string tmPath, string sessionId, bool allowExpiredOrForeign)
        {
            try
            {
                var normalizedTmPath = NormalizeTmPath(tmPath);
                return WithMetadataLock(normalizedTmPath, delegate
                {
                    var lockPath = BuildLockPath(normalizedTmPath);
                    var existing = ReadLock(lockPath);
                    if (existing == null)
                        return true;
                    var sameSession = string.Equals(existing.SessionId ?? string.Empty, sessionId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                    var expired = existing.ExpiresAtUtc <= DateTime.UtcNow;
                    if (!sameSession && !expired && !allowExpiredOrForeign)
                        return false;
                    File.Delete(lockPath);
                    return true;
                }, false, true);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The mutex name is the hex SHA-256 of the upper-cased path, 64 characters, so paths
        /// differing only in case share one mutex. The name also carries no path separators. The
        /// Global prefix makes the mutex shared across sessions on the machine.
        /// </summary>
        private static T WithMetadataLock<T>(string tmPath, Func<T> action, T busyResult, bool waitForRelease = false)
        {
            string mutexName;
            using (var sha = SHA256.Create())
            {
                mutexName = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(tmPath.ToUpperInvariant()))).Replace("-", "");
            }
            using (var mutex = new Mutex(false, "Global\\IxdeVel.TmCleaner." + mutexName))
            {
                var entered = false;
                try
                {
                    try
                    {
                        entered = mutex.WaitOne(waitForRelease ? ReleaseMetadataLockWait : TimeSpan.Zero);
                    }
                    catch (AbandonedMutexException)
                    {
                        // The previous owner exited while holding the mutex, and ownership passes
                        // to this thread, so the work proceeds.
                        entered = true;
                    }
                    return entered ? action() : busyResult;
                }
                finally
                {
                    // ReleaseMutex is called only after a successful wait, since releasing a mutex
                    // this thread does not own throws.
                    if (entered)
                        mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Accepts either a TM path or a sidecar path, recognising the sidecar by its suffix.
        /// Returns null when the sidecar is missing, unreadable or malformed. LockPath is filled in
        /// when the stored JSON lacks it.
        /// </summary>
        public TmCleanerTmLockInfo ReadLock(string tmPathOrLockPath)
        {
            try
            {
                var lockPath = tmPathOrLockPath ?? string.Empty;
                if (!lockPath.EndsWith(".tmcleaner.lock.json", StringComparison.OrdinalIgnoreCase))
                    lockPath = BuildLockPath(NormalizeTmPath(lockPath));
                if (!File.Exists(lockPath))
                    return null;
                var json = File.ReadAllText(lockPath);
                var info = Newtonsoft.Json.JsonConvert.DeserializeObject<TmCleanerTmLockInfo>(json);
                if (info != null && string.IsNullOrWhiteSpace(info.LockPath))
                    info.LockPath = lockPath;
                return info;
            }
            catch
            {
                return null;
            }
        }

        private static string NormalizeTmPath(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
                throw new InvalidOperationException("TM path is required.");
            // Resolving to a full path makes relative and absolute spellings of the same file
            // share one sidecar and one mutex name.
            return Path.GetFullPath(tmPath.Trim());
        }

        private static string BuildLockPath(string tmPath)
        {
            return tmPath + ".tmcleaner.lock.json";
        }

        private static string FormatLocal(DateTime value)
        {
            // Values that are not UTC-kind are printed as they are, without conversion.
            var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
            return local.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
