/*
 * Persists Full TM audit progress per translation memory file and per audit kind as a small JSON
 * file, so a later run can skip translation units already handled. Writers store either only a
 * count (SaveCompletedCount) or a list of "id|guid" TU keys; MarkCompleted merges into the stored
 * list and SaveCompletedTuKeys replaces it. Readers either stream the file for a count
 * (LoadCompletedCount) or deserialize the whole snapshot through LoadSnapshot (LoadState,
 * MarkCompleted). Each snapshot carries a fingerprint of the TM's normalized path, size and write
 * time; a changed size or time with the same path keeps progress. A bad or mismatched file is
 * handled per kind: Llm keeps the file and flags coverage as untrusted, which LoadState turns into
 * RequiresCoverageReset and MarkCompleted into an exception, while LocalQa deletes the file and
 * starts over.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Result of LoadState. When RequiresCoverageReset is true, the other members keep their empty
    /// defaults, so no resume data comes with it.
    /// </summary>
    internal sealed class TmCleanerFullTmAuditCheckpointState
    {
        public TmCleanerFullTmAuditCheckpointState()
        {
            CompletedTuKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive, matching how keys are compared everywhere else in the store.
        /// </summary>
        public HashSet<string> CompletedTuKeys { get; set; }

        public int CompletedCount { get; set; }

        /// <summary>
        /// Highest numeric TU id the audit may resume after. LoadState derives it from the keys for
        /// LocalQa when the file stores none, and leaves it at 0 for Llm in that case.
        /// </summary>
        public int ResumeAfterTuId { get; set; }

        public bool RequiresCoverageReset { get; set; }
    }

    internal static class TmCleanerFullTmAuditCheckpointStore
    {
        /// <summary>
        /// Cap on the number of keys written to the file. MarkCompleted stores its count before
        /// applying the cap, so there CompletedCount can exceed the saved list length;
        /// SaveCompletedTuKeys counts after capping.
        /// </summary>
        private const int MaxCompletedKeys = 2000000;
        /// <summary>
        /// For the Llm kind, files whose CompletionSemanticsVersion is below this value and that
        /// record any progress are treated as untrusted. MarkCompleted and SaveCompletedTuKeys
        /// stamp this value; SaveCompletedCount does not.
        /// </summary>
        private const int SuccessOnlyCompletionVersion = 1;

        /// <summary>
        /// Reads the count through the streaming reader, which ignores CompletionSemanticsVersion.
        /// This can therefore be true for an Llm checkpoint that LoadState would still flag with
        /// RequiresCoverageReset.
        /// </summary>
        internal static bool HasCheckpoint(string tmPath, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            return CountCompleted(tmPath, auditKind) > 0;
        }

        /// <summary>
        /// Only checks that the file exists. Any exception from path resolution or the file system
        /// is swallowed and gives false.
        /// </summary>
        internal static bool HasCheckpointFile(string tmPath, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return false;
            }

            try
            {
                return File.Exists(BuildCheckpointPath(tmPath, auditKind));
            }
            catch
            {
                return false;
            }
        }

        internal static string GetCheckpointDirectory()
        {
            return ResolveCheckpointRoot();
        }

        /// <summary>
        /// Passing no log means nothing is reported, but a LocalQa checkpoint that fails to parse
        /// is still deleted by LoadCompletedCount's catch.
        /// </summary>
        internal static int CountCompleted(string tmPath, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            return LoadCompletedCount(tmPath, null, auditKind);
        }

        /// <summary>
        /// Scans JSON tokens instead of deserializing, so a large key list is counted without
        /// materializing it. It returns at whichever of CompletedCount or CompletedTuKeys appears
        /// first. A stored CompletedCount, even 0, ends the scan. A legacy file without that
        /// property is counted from its key list, duplicates included.
        /// </summary>
        internal static int LoadCompletedCount(string tmPath, Action<string> monitorLog, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return 0;
            }

            var checkpointPath = BuildCheckpointPath(tmPath, auditKind);
            if (!File.Exists(checkpointPath))
            {
                return 0;
            }

            try
            {
                using (var fileStream = File.OpenRead(checkpointPath))
                using (var reader = new StreamReader(fileStream, Encoding.UTF8, true, 4096))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    var storedFingerprint = string.Empty;
                    while (jsonReader.Read())
                    {
                        if (jsonReader.TokenType != JsonToken.PropertyName)
                        {
                            continue;
                        }

                        var propertyName = jsonReader.Value as string;
                        if (string.Equals(propertyName, "Fingerprint", StringComparison.OrdinalIgnoreCase))
                        {
                            if (jsonReader.Read())
                            {
                                storedFingerprint = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                                // A stored fingerprint that fails the compatibility check is only
                                // logged here; scanning continues and the count is still returned.
                                if (!string.IsNullOrWhiteSpace(storedFingerprint) && !IsFingerprintCompatible(storedFingerprint, tmPath) && monitorLog != null)
                                {
                                    monitorLog("Full TM 断点文件信息已变化，但 TM 路径一致，保留续查进度。");
                                }
                            }

                            continue;
                        }

                        if (string.Equals(propertyName, "CompletedCount", StringComparison.OrdinalIgnoreCase))
                        {
                            if (jsonReader.Read())
                            {
                                var value = 0;
                                if (jsonReader.Value != null && int.TryParse(Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture), out value))
                                {
                                    return Math.Max(0, value);
                                }
                            }

                            return 0;
                        }

                        // Old per-TU format: the count is the number of non-blank strings in the
                        // array.
                        if (string.Equals(propertyName, "CompletedTuKeys", StringComparison.OrdinalIgnoreCase))
                        {
                            var count = CountCompletedTuKeys(jsonReader);
                            if (monitorLog != null)
                            {
                                monitorLog("Full TM 断点为旧的逐 TU 格式；使用其中 " + count.ToString(CultureInfo.InvariantCulture) + " 条已完成记录作为续查进度。");
                            }

                            return Math.Max(0, count);
                        }
                    }
                }
            }
            catch
            {
                // Any read or parse error counts as no progress. For LocalQa the unreadable file
                // is also deleted, while an Llm file is left in place for LoadState to report.
                if (auditKind == TmCleanerFullTmAuditKind.LocalQa)
                {
                    Reset(tmPath, auditKind);
                }
            }

            return 0;
        }

        /// <summary>
        /// Expects the reader to sit on the CompletedTuKeys property name. It reads one token and
        /// returns 0 unless that token starts an array, then counts non-blank string entries until
        /// the array ends. So ["1|a","","2|b"] gives 2 and a null value gives 0.
        /// </summary>
        private static int CountCompletedTuKeys(JsonTextReader jsonReader)
        {
            if (jsonReader == null || !jsonReader.Read() || jsonReader.TokenType != JsonToken.StartArray)
            {
                return 0;
            }

            var count = 0;
            while (jsonReader.Read())
            {
                if (jsonReader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                if (jsonReader.TokenType == JsonToken.String && !string.IsNullOrWhiteSpace(Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture)))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Writes a fresh snapshot holding only a count, replacing any saved keys and resume id.
        /// CompletionSemanticsVersion stays at its default of 0. As a result, a positive count
        /// saved here for Llm makes a later LoadState report RequiresCoverageReset and a later
        /// MarkCompleted throw.
        /// </summary>
        internal static void SaveCompletedCount(string tmPath, int completedCount, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return;
            }

            var snapshot = new CheckpointSnapshot
            {
                TmPath = NormalizePath(tmPath),
                Fingerprint = BuildFingerprint(tmPath),
                CompletedCount = Math.Max(0, completedCount),
                CompletedTuKeys = new List<string>(),
                UpdatedAtUtc = DateTime.UtcNow
            };

            SaveSnapshot(tmPath, snapshot, auditKind);
        }

        internal static HashSet<string> LoadCompletedTuKeys(string tmPath, Action<string> monitorLog, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            return LoadState(tmPath, monitorLog, auditKind).CompletedTuKeys;
        }

        /// <summary>
        /// Loads through LoadSnapshot, so fingerprint handling and LocalQa deletion happen here
        /// too. CompletedCount comes from the distinct non-blank keys, not from the stored count,
        /// so a count-only checkpoint loads as 0 completed.
        /// </summary>
        internal static TmCleanerFullTmAuditCheckpointState LoadState(string tmPath, Action<string> monitorLog, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            var snapshot = LoadSnapshot(tmPath, monitorLog, auditKind);
            if (HasUntrustedLlmCoverage(snapshot, auditKind))
            {
                if (monitorLog != null)
                {
                    monitorLog("Full TM LLM 断点覆盖率不可信（旧版可能计入失败，或断点无法读取/匹配）；本次不自动重跑，请选择从头检查或明确的起始 TU，并设置本次条目上限。");
                }

                return new TmCleanerFullTmAuditCheckpointState { RequiresCoverageReset = true };
            }

            var set = new HashSet<string>((snapshot.CompletedTuKeys ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            var resumeAfterTuId = Math.Max(0, snapshot.ResumeAfterTuId);
            // For LocalQa, a missing resume id falls back to the highest numeric id in the keys;
            // for example, keys "12|a" and "7|b" give 12.
            if (resumeAfterTuId <= 0 && auditKind == TmCleanerFullTmAuditKind.LocalQa)
            {
                resumeAfterTuId = ResolveMaxTuId(set);
            }

            return new TmCleanerFullTmAuditCheckpointState
            {
                CompletedTuKeys = set,
                CompletedCount = set.Count,
                ResumeAfterTuId = resumeAfterTuId
            };
        }

        /// <summary>
        /// True only for Llm. It holds when LoadSnapshot could not read or match the file, or when
        /// the file predates SuccessOnlyCompletionVersion and still records any progress. An old
        /// file with no progress is accepted.
        /// </summary>
        private static bool HasUntrustedLlmCoverage(CheckpointSnapshot snapshot, TmCleanerFullTmAuditKind auditKind)
        {
            return auditKind == TmCleanerFullTmAuditKind.Llm &&
                   (snapshot.CoverageUnavailable ||
                    (snapshot.CompletionSemanticsVersion < SuccessOnlyCompletionVersion &&
                     (snapshot.CompletedCount > 0 || snapshot.CompletedTuKeys.Count > 0 || snapshot.ResumeAfterTuId > 0)));
        }

        /// <summary>
        /// Merges the items into the stored key set and rewrites the whole file on every call, so
        /// the cost grows with the number of keys already saved. Items with a blank TuId produce no
        /// key and are skipped. A null or empty batch returns without touching the file.
        /// </summary>
        internal static void MarkCompleted(string tmPath, IEnumerable<TmCleanerAuditItem> items, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            var safeItems = (items ?? Enumerable.Empty<TmCleanerAuditItem>()).Where(x => x != null).ToList();
            if (safeItems.Count == 0 || string.IsNullOrWhiteSpace(tmPath))
            {
                return;
            }

            var snapshot = LoadSnapshot(tmPath, null, auditKind);
            // Refuses to stamp the current version over untrusted Llm progress, since stamping it
            // below would make the old coverage pass HasUntrustedLlmCoverage.
            if (HasUntrustedLlmCoverage(snapshot, auditKind))
            {
                throw new InvalidOperationException("旧版 LLM 断点覆盖率不可信，请先明确重置断点再记录完成状态。");
            }

            var set = new HashSet<string>((snapshot.CompletedTuKeys ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            foreach (var item in safeItems)
            {
                var key = BuildTuKey(item.TuId, item.TuGuid);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    set.Add(key);
                }
            }

            snapshot.TmPath = NormalizePath(tmPath);
            snapshot.Fingerprint = BuildFingerprint(tmPath);
            // The count is taken before the cap, so it can exceed the saved list. Keys are sorted
            // in case-insensitive ordinal order before Take, so truncation drops the lexically
            // last keys: "9|a" sorts after "10|a" and is cut first.
            snapshot.CompletedCount = set.Count;
            snapshot.CompletedTuKeys = set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(MaxCompletedKeys).ToList();
            if (auditKind == TmCleanerFullTmAuditKind.LocalQa)
            {
                // For LocalQa the resume id only moves forward. It stays at the stored value
                // unless the merged keys contain a higher id.
                snapshot.ResumeAfterTuId = Math.Max(snapshot.ResumeAfterTuId, ResolveMaxTuId(set));
            }
            snapshot.UpdatedAtUtc = DateTime.UtcNow;
            // Marks the file as written with success-only semantics, which is what lets later Llm
            // loads pass HasUntrustedLlmCoverage.
            snapshot.CompletionSemanticsVersion = SuccessOnlyCompletionVersion;
            SaveSnapshot(tmPath, snapshot, auditKind);
        }

        /// <summary>
        /// Replaces the checkpoint outright with the given keys. Blanks and case-insensitive
        /// duplicates are dropped, and the first MaxCompletedKeys are kept in the caller's order,
        /// with no sorting, unlike MarkCompleted. A non-positive resumeAfterTuId is recomputed from
        /// the keys for LocalQa and stays 0 for Llm.
        /// </summary>
        internal static void SaveCompletedTuKeys(string tmPath, IEnumerable<string> completedTuKeys, int resumeAfterTuId = 0, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return;
            }

            var keys = completedTuKeys == null
                ? new List<string>()
                : completedTuKeys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxCompletedKeys).ToList();
            var normalizedResume = Math.Max(0, resumeAfterTuId);
            if (normalizedResume <= 0 && auditKind == TmCleanerFullTmAuditKind.LocalQa)
            {
                normalizedResume = ResolveMaxTuId(keys);
            }

            var snapshot = new CheckpointSnapshot
            {
                TmPath = NormalizePath(tmPath),
                Fingerprint = BuildFingerprint(tmPath),
                CompletedCount = keys.Count,
                CompletedTuKeys = keys,
                ResumeAfterTuId = normalizedResume,
                CompletionSemanticsVersion = SuccessOnlyCompletionVersion,
                UpdatedAtUtc = DateTime.UtcNow
            };

            SaveSnapshot(tmPath, snapshot, auditKind);
        }

        /// <summary>
        /// Deletes only this kind's JSON file; a leftover ".tmp" from SaveSnapshot is not removed.
        /// Any I/O error is swallowed, so callers cannot tell whether the delete happened.
        /// </summary>
        internal static void Reset(string tmPath, TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return;
            }

            var checkpointPath = BuildCheckpointPath(tmPath, auditKind);
            try
            {
                if (File.Exists(checkpointPath))
                {
                    File.Delete(checkpointPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The key is the trimmed id, "|", then the trimmed, lowercased guid: (" 42 ", "ABC") gives
        /// "42|abc" and a null guid gives "42|". A blank id returns an empty string, which
        /// MarkCompleted drops. ParseTuIdFromKey relies on the id coming before the first "|".
        /// </summary>
        internal static string BuildTuKey(string tuId, string tuGuid)
        {
            var normalizedId = (tuId ?? string.Empty).Trim();
            if (normalizedId.Length == 0)
            {
                return string.Empty;
            }

            return normalizedId + "|" + (tuGuid ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Always returns a snapshot with a non-null key list. A missing file gives an empty
        /// snapshot for the current path. An unreadable file, or a fingerprint whose path segment
        /// differs, gives a CoverageUnavailable snapshot for Llm; for LocalQa it deletes the file
        /// and returns an empty snapshot. A document that deserializes to null is flagged for Llm
        /// and read as empty, without deletion, for LocalQa.
        /// </summary>
        private static CheckpointSnapshot LoadSnapshot(string tmPath, Action<string> monitorLog, TmCleanerFullTmAuditKind auditKind)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return new CheckpointSnapshot();
            }

            var checkpointPath = BuildCheckpointPath(tmPath, auditKind);
            if (!File.Exists(checkpointPath))
            {
                return new CheckpointSnapshot
                {
                    TmPath = NormalizePath(tmPath),
                    Fingerprint = BuildFingerprint(tmPath)
                };
            }

            try
            {
                var json = File.ReadAllText(checkpointPath, Encoding.UTF8);
                var snapshot = JsonConvert.DeserializeObject<CheckpointSnapshot>(json) ?? new CheckpointSnapshot
                {
                    CoverageUnavailable = auditKind == TmCleanerFullTmAuditKind.Llm
                };
                snapshot.CompletedTuKeys = snapshot.CompletedTuKeys ?? new List<string>();
                // Legacy files without a positive count take it from the key list.
                if (snapshot.CompletedCount <= 0)
                {
                    snapshot.CompletedCount = snapshot.CompletedTuKeys.Count;
                }

                var currentFingerprint = BuildFingerprint(tmPath);
                var storedFingerprint = snapshot.Fingerprint ?? string.Empty;
                // An empty stored fingerprint skips the check, and an exact match needs nothing.
                // Only a differing stored value goes to the compatibility test, which passes when
                // the path segment matches even though size or write time changed.
                if (!string.IsNullOrWhiteSpace(storedFingerprint) && !string.Equals(storedFingerprint, currentFingerprint, StringComparison.Ordinal))
                {
                    if (IsFingerprintCompatible(storedFingerprint, tmPath))
                    {
                        if (monitorLog != null)
                        {
                            monitorLog("Full TM 断点文件信息已变化，但 TM 路径一致，保留续查进度。");
                        }
                    }
                    else
                    {
                        if (auditKind == TmCleanerFullTmAuditKind.Llm)
                        {
                            // The Llm file is left on disk, so the untrusted state persists until
                            // Reset is called.
                            return new CheckpointSnapshot { CoverageUnavailable = true };
                        }

                        if (monitorLog != null)
                        {
                            monitorLog("Full TM 断点已失效：TM 文件已变化，将从头检查。");
                        }

                        Reset(tmPath, auditKind);
                        return new CheckpointSnapshot
                        {
                            TmPath = NormalizePath(tmPath),
                            Fingerprint = currentFingerprint
                        };
                    }
                }

                // The current fingerprint replaces the stored one, so the next save records the
                // TM's present size and write time.
                snapshot.Fingerprint = currentFingerprint;
                if (snapshot.ResumeAfterTuId <= 0 && auditKind == TmCleanerFullTmAuditKind.LocalQa)
                {
                    snapshot.ResumeAfterTuId = ResolveMaxTuId(snapshot.CompletedTuKeys);
                }

                return snapshot;
            }
            catch
            {
                // Covers I/O and JSON errors alike, with the same Llm/LocalQa split as a
                // mismatched fingerprint.
                if (auditKind == TmCleanerFullTmAuditKind.Llm)
                {
                    return new CheckpointSnapshot { CoverageUnavailable = true };
                }

                Reset(tmPath, auditKind);
                return new CheckpointSnapshot
                {
                    TmPath = NormalizePath(tmPath),
                    Fingerprint = BuildFingerprint(tmPath)
                };
            }
        }

        /// <summary>
        /// Writes to a ".tmp" sibling first, then swaps it in with File.Replace, or with File.Move
        /// when no checkpoint exists yet. An interrupted write therefore leaves the previous
        /// checkpoint rather than partial JSON. Errors are not caught here and reach the caller.
        /// The file is UTF-8 without a byte order mark.
        /// </summary>
        private static void SaveSnapshot(string tmPath, CheckpointSnapshot snapshot, TmCleanerFullTmAuditKind auditKind)
        {
            var checkpointPath = BuildCheckpointPath(tmPath, auditKind);
            var directory = Path.GetDirectoryName(checkpointPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonConvert.SerializeObject(snapshot ?? new CheckpointSnapshot(), Formatting.None);
            var tempPath = checkpointPath + ".tmp";
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            if (File.Exists(checkpointPath))
            {
                File.Replace(tempPath, checkpointPath, null, true);
            }
            else
            {
                File.Move(tempPath, checkpointPath);
            }
        }

        /// <summary>
        /// The file name is "fulltm-", the lowercased kind name, "-", the SHA-256 hex of the
        /// normalized path, and ".json", for example "fulltm-localqa-&lt;64 hex digits&gt;.json".
        /// The two kinds never share a file, and paths that normalize alike share one.
        /// </summary>
        private static string BuildCheckpointPath(string tmPath, TmCleanerFullTmAuditKind auditKind)
        {
            return Path.Combine(
                ResolveCheckpointRoot(),
                "fulltm-" + auditKind.ToString().ToLowerInvariant() + "-" + ComputeSha256Hex(NormalizePath(tmPath)) + ".json");
        }

        private static string ResolveCheckpointRoot()
        {
            return TmCleanerStoragePaths.GetPath("Checkpoints");
        }

        /// <summary>
        /// Resolves to a full path, strips trailing separators and lowercases, so "C:\TM\Main.tm"
        /// and "c:\tm\main.tm\" map to the same checkpoint. Relative paths resolve against the
        /// current directory. If GetFullPath throws, the trimmed, lowercased input is used.
        /// </summary>
        private static string NormalizePath(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(tmPath.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
            }
            catch
            {
                return tmPath.Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// The format is "normalizedPath|length|lastWriteTicks" when the file exists, otherwise
        /// just the normalized path. A missing TM therefore still counts as compatible with an
        /// earlier fingerprint for the same path.
        /// </summary>
        private static string BuildFingerprint(string tmPath)
        {
            var normalizedPath = NormalizePath(tmPath);
            try
            {
                var info = new FileInfo(tmPath);
                if (info.Exists)
                {
                    return normalizedPath + "|" + info.Length.ToString(CultureInfo.InvariantCulture) + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            return normalizedPath;
        }

        /// <summary>
        /// Compatible means equal, or equal in the segment before the first "|", which is the
        /// normalized path; size and write time are ignored. String.Split always yields at least
        /// one element.
        /// </summary>
        private static bool IsFingerprintCompatible(string storedFingerprint, string tmPath)
        {
            var normalizedStored = storedFingerprint ?? string.Empty;
            var normalizedCurrent = BuildFingerprint(tmPath);
            if (string.Equals(normalizedStored, normalizedCurrent, StringComparison.Ordinal))
            {
                return true;
            }

            var storedParts = normalizedStored.Split('|');
            var currentParts = (normalizedCurrent ?? string.Empty).Split('|');
            return storedParts.Length > 0 && currentParts.Length > 0 && string.Equals(storedParts[0], currentParts[0], StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns 0 when no key has a positive numeric id.
        /// </summary>
        private static int ResolveMaxTuId(IEnumerable<string> tuKeys)
        {
            var max = 0;
            foreach (var key in tuKeys ?? new List<string>())
            {
                var tuId = ParseTuIdFromKey(key);
                if (tuId > max)
                {
                    max = tuId;
                }
            }

            return max;
        }

        /// <summary>
        /// Reads the text before the first "|" as an invariant integer, so "1532|abc" gives 1532.
        /// "x|abc", blank keys, negative ids and values beyond int range all give 0.
        /// </summary>
        private static int ParseTuIdFromKey(string tuKey)
        {
            if (string.IsNullOrWhiteSpace(tuKey))
            {
                return 0;
            }

            var separatorIndex = tuKey.IndexOf('|');
            var rawTuId = separatorIndex >= 0 ? tuKey.Substring(0, separatorIndex) : tuKey;
            int tuId;
            if (!int.TryParse(rawTuId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tuId))
            {
                return 0;
            }

            return Math.Max(0, tuId);
        }

        /// <summary>
        /// Lowercase hex, two digits per byte, so 64 characters for SHA-256.
        /// </summary>
        private static string ComputeSha256Hex(string value)
        {
            using (var sha = SHA256.Create())
            {
                var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var builder = new StringBuilder(hashBytes.Length * 2);
                for (var i = 0; i < hashBytes.Length; i++)
                {
                    builder.Append(hashBytes[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// On-disk JSON shape. CoverageUnavailable is JsonIgnore, so it is never saved and exists
        /// only on snapshots LoadSnapshot builds in memory. Files without a
        /// CompletionSemanticsVersion property deserialize it as 0.
        /// </summary>
        private sealed class CheckpointSnapshot
        {
            public CheckpointSnapshot()
            {
                TmPath = string.Empty;
                Fingerprint = string.Empty;
                CompletedCount = 0;
                CompletedTuKeys = new List<string>();
                // CreatedAtUtc is kept across saves only when MarkCompleted rewrites a snapshot
                // read from an existing file. SaveCompletedCount and SaveCompletedTuKeys build a
                // new snapshot and so reset it.
                CreatedAtUtc = DateTime.UtcNow;
                UpdatedAtUtc = DateTime.UtcNow;
            }

            public string TmPath { get; set; }

            public string Fingerprint { get; set; }

            public int CompletedCount { get; set; }

            public List<string> CompletedTuKeys { get; set; }

            public int ResumeAfterTuId { get; set; }

            public int CompletionSemanticsVersion { get; set; }

            [JsonIgnore]
            public bool CoverageUnavailable { get; set; }

            public DateTime CreatedAtUtc { get; set; }

            public DateTime UpdatedAtUtc { get; set; }
        }
    }
}
