/*
 * Keeps a signed record of install identity, device fingerprint, first-seen time, first trial
 * start and last-seen time, and stores two identical copies: one under the product app-data path
 * and one under LocalApplicationData. ResolveTrustedNow and ReconcileTrialStarted each take
 * SyncRoot, load the best valid copy (merging when both verify), adjust it, re-sign it and write
 * both copies back. They use the record to catch a clock moved backwards or a trial start moved
 * later. Security events are appended as JSON lines to a local file and, unless the backend
 * address fails the check, posted in the background. Event and file failures are swallowed, not
 * thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio
{
    internal static class AntiAbuseMonitor
    {
        /// <summary>
        /// Backend base address for security events; IsPlaceholderLicenseGateway checks it before
        /// any network send.
        /// </summary>
        private const string CurrentCommercialBackendBaseUrl = "https://license-gateway.example/v1";

        /// <summary>
        /// Serializes the load-modify-save sequence on the two state files within this process.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// HMAC key for state signatures. Changing these bytes makes every stored state fail
        /// verification, so both copies would be reported as tampered and replaced by a fresh
        /// state.
        /// </summary>
        private static readonly byte[] LocalIntegrityKey = Encoding.UTF8.GetBytes(
            "LOCAL_INTEGRITY_KEY_PLACEHOLDER");

        /// <summary>
        /// The primary copy and the mirror sit in different folders, so if one is deleted the next
        /// load restores it from the other.
        /// </summary>
        private static readonly string PrimarySecurityStatePath = ProductBranding.GetAppDataPath("security_state.json");
        private static readonly string MirrorSecurityStatePath = GetLocalAppDataPath("security_state.mirror.json");
        private static readonly string SecurityEventPath = ProductBranding.GetAppDataPath("security_events.jsonl");

        /// <summary>
        /// Returns the HMAC-SHA256 as 64 lowercase hex characters; a null payload is signed as the
        /// empty string.
        /// </summary>
        public static string ComputeLocalSignature(string payload)
        {
            using (var hmac = new HMACSHA256(LocalIntegrityKey))
            {
                var bytes = Encoding.UTF8.GetBytes(payload ?? string.Empty);
                var hash = hmac.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Compares through FixedTimeEquals rather than string equality. A null signature becomes
        /// empty, fails the length check and returns false.
        /// </summary>
        public static bool VerifyLocalSignature(string payload, string signature)
        {
            var expected = ComputeLocalSignature(payload);
            return FixedTimeEquals(expected, signature);
        }

        /// <summary>
        /// A blank fileName returns the folder itself.
        /// </summary>
        public static string GetLocalAppDataPath(string fileName)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxdeVel Copilot for Trados Studio");
            return string.IsNullOrWhiteSpace(fileName) ? folder : Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Returns the time callers should trust. If the stored last-seen is more than 2 hours
        /// after nowUtc, it logs a rollback and returns the stored value. With last-seen 12:00 and
        /// now 09:00, 12:00 &gt; 11:00, so 12:00 comes back. With now 10:30, 12:00 &gt; 12:30 is
        /// false, so 10:30 comes back and last-seen stays at 12:00.
        /// </summary>
        public static DateTimeOffset ResolveTrustedNow(DateTimeOffset nowUtc, string deviceFingerprint)
        {
            lock (SyncRoot)
            {
                var state = LoadBestSecurityState();
                var changed = EnsureStateIdentity(state, deviceFingerprint, nowUtc);

                if (state.LastSeenUtc.HasValue && state.LastSeenUtc.Value > nowUtc.AddHours(2))
                {
                    RecordSecurityEvent(
                        "clock_rollback_detected",
                        "medium",
                        deviceFingerprint,
                        null,
                        new { now_utc = nowUtc.ToString("O"), last_seen_utc = state.LastSeenUtc.Value.ToString("O") });
                    // Returns before the save step, so the later last-seen stays stored.
                    return state.LastSeenUtc.Value;
                }

                // Last-seen only ever moves forward.
                if (!state.LastSeenUtc.HasValue || nowUtc > state.LastSeenUtc.Value)
                {
                    state.LastSeenUtc = nowUtc;
                    changed = true;
                }

                if (changed)
                {
                    SaveSecurityState(state);
                }

                return nowUtc;
            }
        }

        /// <summary>
        /// Keeps the earliest trial start ever seen. An earlier candidate replaces the stored
        /// value. A candidate up to 5 minutes later passes quietly, and anything later is logged as
        /// a reset attempt. Either way the stored start is returned, so a stored T with a candidate
        /// of T+1 day still yields T.
        /// </summary>
        public static DateTimeOffset ReconcileTrialStarted(DateTimeOffset candidateTrialStartedUtc, string deviceFingerprint)
        {
            lock (SyncRoot)
            {
                // Uses the raw clock here, not ResolveTrustedNow.
                var now = DateTimeOffset.UtcNow;
                var state = LoadBestSecurityState();
                var changed = EnsureStateIdentity(state, deviceFingerprint, now);
                // Normalizes to UTC so the comparisons and the signed date text agree.
                var candidate = candidateTrialStartedUtc.ToUniversalTime();

                if (!state.FirstTrialStartedUtc.HasValue || candidate < state.FirstTrialStartedUtc.Value)
                {
                    state.FirstTrialStartedUtc = candidate;
                    changed = true;
                }
                else if (candidate > state.FirstTrialStartedUtc.Value.AddMinutes(5))
                {
                    RecordSecurityEvent(
                        "trial_start_reset_attempt",
                        "medium",
                        deviceFingerprint,
                        null,
                        new
                        {
                            candidate_trial_started_utc = candidate.ToString("O"),
                            stored_trial_started_utc = state.FirstTrialStartedUtc.Value.ToString("O")
                        });
                }

                if (!state.LastSeenUtc.HasValue || now > state.LastSeenUtc.Value)
                {
                    state.LastSeenUtc = now;
                    changed = true;
                }

                if (changed)
                {
                    SaveSecurityState(state);
                }

                return state.FirstTrialStartedUtc ?? candidate;
            }
        }

        /// <summary>
        /// Convenience overload with no device or license fingerprint.
        /// </summary>
        public static void RecordSecurityEvent(string eventType, string severity, object details)
        {
            RecordSecurityEvent(eventType, severity, null, null, details);
        }

        /// <summary>
        /// Builds the envelope with each text field trimmed and capped, appends it locally, then
        /// queues the cloud send. Any exception, including one from serializing the evidence, is
        /// swallowed so that callers inside the lock are never interrupted.
        /// </summary>
        public static void RecordSecurityEvent(
            string eventType,
            string severity,
            string deviceFingerprint,
            string licenseKeyFingerprint,
            object evidence)
        {
            try
            {
                var envelope = new SecurityEventEnvelope
                {
                    EventId = Guid.NewGuid().ToString("N"),
                    AtUtc = DateTimeOffset.UtcNow.ToString("O"),
                    EventType = SafeValue(eventType, 80),
                    Severity = SafeValue(severity, 32),
                    DeviceFingerprint = SafeValue(deviceFingerprint, 128),
                    LicenseKeyFingerprint = SafeValue(licenseKeyFingerprint, 128),
                    PluginVersion = GetPluginVersion(),
                    ProductName = "IxdeVel Copilot for Trados Studio",
                    EvidenceJson = evidence == null ? "{}" : JsonConvert.SerializeObject(evidence)
                };

                AppendSecurityEvent(envelope);
                QueueCloudSecurityEvent(envelope);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills a missing install id, first-seen time or fingerprint, and reports whether anything
        /// changed so the caller knows to save. A blank incoming fingerprint never replaces a
        /// stored one. A different non-blank fingerprint is logged and then adopted.
        /// </summary>
        private static bool EnsureStateIdentity(LocalSecurityState state, string deviceFingerprint, DateTimeOffset nowUtc)
        {
            var changed = false;
            if (state == null) return false;

            if (string.IsNullOrWhiteSpace(state.InstallId))
            {
                state.InstallId = Guid.NewGuid().ToString("N");
                changed = true;
            }

            if (!state.FirstSeenUtc.HasValue)
            {
                state.FirstSeenUtc = nowUtc;
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(state.DeviceFingerprint))
            {
                state.DeviceFingerprint = deviceFingerprint ?? string.Empty;
                changed = true;
            }
            else if (!string.IsNullOrWhiteSpace(deviceFingerprint) &&
                     !string.Equals(state.DeviceFingerprint, deviceFingerprint, StringComparison.Ordinal))
            {
                // Goes through RecordSecurityEvent, so this event is also queued for the cloud.
                RecordSecurityEvent(
                    "device_fingerprint_changed",
                    "medium",
                    deviceFingerprint,
                    null,
                    new { previous_device_fingerprint = state.DeviceFingerprint });
                state.DeviceFingerprint = deviceFingerprint;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Picks the state to work from. A file that exists but fails parsing or signature checks
        /// gives a local-only tampered event. Two valid copies are merged; a single valid copy is
        /// rewritten to both paths. With none valid, a blank state is returned, which
        /// EnsureStateIdentity then fills in.
        /// </summary>
        private static LocalSecurityState LoadBestSecurityState()
        {
            var primary = LoadSecurityState(PrimarySecurityStatePath, out var primaryExists, out var primaryValid);
            var mirror = LoadSecurityState(MirrorSecurityStatePath, out var mirrorExists, out var mirrorValid);

            if (primaryExists && !primaryValid)
            {
                // Appended directly rather than through RecordSecurityEvent, so tamper events stay
                // local.
                AppendSecurityEvent(BuildLocalOnlyEvent(
                    "security_state_tampered",
                    "high",
                    null,
                    new { path = "primary" }));
            }

            if (mirrorExists && !mirrorValid)
            {
                AppendSecurityEvent(BuildLocalOnlyEvent(
                    "security_state_tampered",
                    "high",
                    null,
                    new { path = "mirror" }));
            }

            if (primaryValid && mirrorValid)
            {
                var merged = MergeSecurityState(primary, mirror);
                // Saving right after the merge brings both copies back to identical content.
                SaveSecurityState(merged);
                return merged;
            }

            if (primaryValid)
            {
                SaveSecurityState(primary);
                return primary;
            }

            if (mirrorValid)
            {
                SaveSecurityState(mirror);
                return mirror;
            }

            return new LocalSecurityState();
        }

        /// <summary>
        /// Merges field by field: earliest first-seen and trial start, latest last-seen, larger
        /// version and event count, and left's ids unless they are blank. A primary trial start of
        /// T+1h and a mirror value of T yield T.
        /// </summary>
        private static LocalSecurityState MergeSecurityState(LocalSecurityState left, LocalSecurityState right)
        {
            if (left == null) return right ?? new LocalSecurityState();
            if (right == null) return left;

            return new LocalSecurityState
            {
                SchemaVersion = Math.Max(left.SchemaVersion, right.SchemaVersion),
                InstallId = string.IsNullOrWhiteSpace(left.InstallId) ? right.InstallId : left.InstallId,
                DeviceFingerprint = string.IsNullOrWhiteSpace(left.DeviceFingerprint) ? right.DeviceFingerprint : left.DeviceFingerprint,
                FirstSeenUtc = Earliest(left.FirstSeenUtc, right.FirstSeenUtc),
                FirstTrialStartedUtc = Earliest(left.FirstTrialStartedUtc, right.FirstTrialStartedUtc),
                LastSeenUtc = Latest(left.LastSeenUtc, right.LastSeenUtc),
                SecurityEventCount = Math.Max(left.SecurityEventCount, right.SecurityEventCount)
            };
        }

        /// <summary>
        /// exists is set before parsing, so a file that is present but unreadable, or that contains
        /// JSON null, reports exists true and valid false. Only a state whose signature verifies is
        /// returned.
        /// </summary>
        private static LocalSecurityState LoadSecurityState(string path, out bool exists, out bool valid)
        {
            exists = false;
            valid = false;
            try
            {
                if (!File.Exists(path)) return null;
                exists = true;
                var state = JsonConvert.DeserializeObject<LocalSecurityState>(File.ReadAllText(path, Encoding.UTF8));
                if (state == null) return null;
                valid = VerifyLocalSignature(BuildSecurityStatePayload(state), state.StateSignature);
                return valid ? state : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Re-signs just before writing, so edits made since load are covered, and both paths get
        /// the same text. Write errors are absorbed by WriteAllTextSafe.
        /// </summary>
        private static void SaveSecurityState(LocalSecurityState state)
        {
            if (state == null) return;
            state.StateSignature = ComputeLocalSignature(BuildSecurityStatePayload(state));
            WriteAllTextSafe(PrimarySecurityStatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
            WriteAllTextSafe(MirrorSecurityStatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
        }

        /// <summary>
        /// Fixed pipe-joined field order, with StateSignature left out. Null dates become empty
        /// text and set dates become UTC "O" strings, so the same instant signs the same whatever
        /// its offset.
        /// </summary>
        private static string BuildSecurityStatePayload(LocalSecurityState state)
        {
            if (state == null) return string.Empty;
            return string.Join(
                "|",
                state.SchemaVersion.ToString(CultureInfo.InvariantCulture),
                state.InstallId ?? string.Empty,
                state.DeviceFingerprint ?? string.Empty,
                FormatDate(state.FirstSeenUtc),
                FormatDate(state.FirstTrialStartedUtc),
                FormatDate(state.LastSeenUtc),
                state.SecurityEventCount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unlike RecordSecurityEvent, this builder neither trims nor caps its values and leaves
        /// LicenseKeyFingerprint unset.
        /// </summary>
        private static SecurityEventEnvelope BuildLocalOnlyEvent(
            string eventType,
            string severity,
            string deviceFingerprint,
            object evidence)
        {
            return new SecurityEventEnvelope
            {
                EventId = Guid.NewGuid().ToString("N"),
                AtUtc = DateTimeOffset.UtcNow.ToString("O"),
                EventType = eventType,
                Severity = severity,
                DeviceFingerprint = deviceFingerprint ?? string.Empty,
                PluginVersion = GetPluginVersion(),
                ProductName = "IxdeVel Copilot for Trados Studio",
                EvidenceJson = evidence == null ? "{}" : JsonConvert.SerializeObject(evidence)
            };
        }

        /// <summary>
        /// One serialized envelope per line, creating the folder first; errors are ignored.
        /// </summary>
        private static void AppendSecurityEvent(SecurityEventEnvelope envelope)
        {
            try
            {
                var dir = Path.GetDirectoryName(SecurityEventPath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(SecurityEventPath, JsonConvert.SerializeObject(envelope) + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fire-and-forget: the caller does not wait for the send. The send is skipped when the
        /// base address is blank or contains the fixed marker host.
        /// </summary>
        private static void QueueCloudSecurityEvent(SecurityEventEnvelope envelope)
        {
            if (envelope == null || IsPlaceholderLicenseGateway()) return;

            Task.Run(async () => await SendCloudSecurityEventAsync(envelope).ConfigureAwait(false));
        }

        /// <summary>
        /// The request is cancelled after 5 seconds, the response is not inspected and every error
        /// is ignored.
        /// </summary>
        private static async Task SendCloudSecurityEventAsync(SecurityEventEnvelope envelope)
        {
            try
            {
                HttpClientManager.Initialize();
                var baseUrl = CommercialAuthResolver.NormalizeBaseUrl(CurrentCommercialBackendBaseUrl).TrimEnd('/');
                var url = baseUrl + "/security/events";
                var json = JsonConvert.SerializeObject(envelope);
                using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    await HttpClientManager.Instance.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
            }
        }

        private static bool IsPlaceholderLicenseGateway()
        {
            return string.IsNullOrWhiteSpace(CurrentCommercialBackendBaseUrl) ||
                   CurrentCommercialBackendBaseUrl.IndexOf("your-cloud-gateway.com", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unequal byte lengths return early; for equal lengths every byte is XORed into diff, so
        /// the loop runs in full whatever the mismatch position. Signatures are always 64 hex
        /// characters.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            var leftBytes = Encoding.UTF8.GetBytes(left ?? string.Empty);
            var rightBytes = Encoding.UTF8.GetBytes(right ?? string.Empty);
            if (leftBytes.Length != rightBytes.Length) return false;
            int diff = 0;
            for (int i = 0; i < leftBytes.Length; i++)
            {
                diff |= leftBytes[i] ^ rightBytes[i];
            }
            return diff == 0;
        }

        /// <summary>
        /// A missing value yields the other one, so Earliest(null, T) is T.
        /// </summary>
        private static DateTimeOffset? Earliest(DateTimeOffset? left, DateTimeOffset? right)
        {
            if (!left.HasValue) return right;
            if (!right.HasValue) return left;
            return left.Value <= right.Value ? left : right;
        }

        /// <summary>
        /// Same rule as Earliest, keeping the later instant.
        /// </summary>
        private static DateTimeOffset? Latest(DateTimeOffset? left, DateTimeOffset? right)
        {
            if (!left.HasValue) return right;
            if (!right.HasValue) return left;
            return left.Value >= right.Value ? left : right;
        }

        /// <summary>
        /// Empty text for null, otherwise a UTC round-trip string with invariant culture.
        /// </summary>
        private static string FormatDate(DateTimeOffset? value)
        {
            return value.HasValue
                ? value.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Trims and then cuts: a 100-character event type with limit 80 keeps its first 80
        /// characters. Null becomes empty.
        /// </summary>
        private static string SafeValue(string value, int maxLength)
        {
            var safe = (value ?? string.Empty).Trim();
            return safe.Length <= maxLength ? safe : safe.Substring(0, maxLength);
        }

        private static string GetPluginVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        }

        /// <summary>
        /// Writes to a ".tmp" file beside the target, deletes the old file and moves the temp file
        /// into place. Errors are swallowed, so a failed write is not seen by callers.
        /// </summary>
        private static void WriteAllTextSafe(string path, string content)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, content ?? string.Empty, Encoding.UTF8);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tempPath, path);
            }
            catch
            {
            }
        }
    }
}
