/*
 * Keeps per-day usage counts in two signed JSON files and reports today's figures against a
 * feature policy. The counts cover editor calls, batch polish and QA runs, and token totals. Every
 * public entry point takes one lock, then loads state by reading both files, checking each
 * signature, merging the valid copies by per-field maximum and writing the result back to both. It
 * then reads or bumps today's entry and saves again. A file that exists but fails its check raises
 * a security event. If neither file checks out but one exists, the state is flagged as an
 * integrity fault, which makes usage read as exhausted.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Local-only daily usage meter. It preserves counts of work performed, but does
    /// not store project text, file paths, segment IDs, prompts, or responses.
    /// </summary>
    public static class UsageMeter
    {
        /// <summary>
        /// Serializes each load-modify-save sequence, but only between threads of this process; a
        /// lock object does not coordinate separate processes writing the same files.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Primary and mirror copies hold the same content; every save writes both, and every load
        /// reads and reconciles both.
        /// </summary>
        private static readonly string MeterPath = ProductBranding.GetAppDataPath("usage_meter.json");
        private static readonly string MirrorMeterPath = AntiAbuseMonitor.GetLocalAppDataPath("usage_meter.mirror.json");

        /// <summary>
        /// Persisted shape of the meter. StateSignature is computed over BuildSignaturePayload's
        /// canonical text, not over the JSON itself, so JSON formatting changes do not affect
        /// verification.
        /// </summary>
        private sealed class UsageMeterState
        {
            public int SchemaVersion { get; set; } = 1;
            /// <summary>
            /// Keys are local dates formatted yyyy-MM-dd, so ordinal string order is also
            /// chronological order, which PruneOldDays relies on.
            /// </summary>
            public Dictionary<string, DailyUsage> Days { get; set; } = new Dictionary<string, DailyUsage>(StringComparer.Ordinal);
            public string StateSignature { get; set; } = string.Empty;
            /// <summary>
            /// Set only by LoadState for the in-memory copy and never written to disk.
            /// </summary>
            [JsonIgnore]
            public bool IntegrityFault { get; set; }
        }

        /// <summary>
        /// Counters for one local day; every field except the mode map is part of the signed
        /// payload line for that day.
        /// </summary>
        private sealed class DailyUsage
        {
            public int EditorCalls { get; set; }
            /// <summary>
            /// Compared case-insensitively, so modes "Polish" and "polish" share one count.
            /// </summary>
            public Dictionary<string, int> EditorCallsByMode { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public int AiPolishBatchRuns { get; set; }
            public int AiPolishBatchSegments { get; set; }
            public int AiQaBatchRuns { get; set; }
            public int AiQaCheckedSegments { get; set; }
            public int AiQaLlmCandidateSegments { get; set; }
            public int AiQaReports { get; set; }
            public int PromptTokens { get; set; }
            public int CompletionTokens { get; set; }
        }

        /// <summary>
        /// Returns a copy of today's counters, including a new mode dictionary, so callers cannot
        /// alter stored state through it. A today entry created here is not saved by this call.
        /// </summary>
        public static UsageMeterSnapshot GetTodaySnapshot()
        {
            lock (SyncRoot)
            {
                UsageMeterState state = LoadState();
                DailyUsage today = GetOrCreateToday(state);
                string dayKey = DateTime.Now.ToString("yyyy-MM-dd");
                return BuildSnapshot(dayKey, today, state.IntegrityFault);
            }
        }

        /// <summary>
        /// On an integrity fault, returns the fault message without consulting the policy.
        /// Otherwise a null policy falls back to the free policy, and an unlimited policy prints
        /// "unlimited" for all three caps. For example, 12 editor calls against a limit of 50 print
        /// "Editor today 12/50". The token figure is prompt plus completion tokens.
        /// </summary>
        public static string BuildTodayUsageSummary(FeaturePolicy policy)
        {
            UsageMeterSnapshot snapshot = GetTodaySnapshot();
            if (snapshot.IntegrityFault)
            {
                return "Usage meter integrity fault; local usage will be treated as exhausted until support review.";
            }
            policy = policy ?? FeaturePolicy.Free();
            string editorLimit = policy.IsUnlimited ? "unlimited" : policy.EditorCallsPerDay.ToString(CultureInfo.InvariantCulture);
            string polishLimit = policy.IsUnlimited ? "unlimited" : policy.BatchPolishSegmentsPerRun.ToString(CultureInfo.InvariantCulture);
            string qaLimit = policy.IsUnlimited ? "unlimited" : policy.AiQaCheckedSegmentsPerRun.ToString(CultureInfo.InvariantCulture);
            return string.Format(
                "Editor today {0}/{1}; AI Polish batch segments today {2} (per-run cap {3}); AI QA checked today {4} (per-run cap {5}); tokens today {6}.",
                snapshot.EditorCalls,
                editorLimit,
                snapshot.AiPolishBatchSegments,
                polishLimit,
                snapshot.AiQaCheckedSegments,
                qaLimit,
                snapshot.PromptTokens + snapshot.CompletionTokens);
        }

        /// <summary>
        /// Returns int.MaxValue on an integrity fault, so any comparison against a finite daily
        /// limit finds it already reached.
        /// </summary>
        public static int GetTodayEditorCalls()
        {
            lock (SyncRoot)
            {
                UsageMeterState state = LoadState();
                if (state.IntegrityFault)
                {
                    return int.MaxValue;
                }
                return GetOrCreateToday(state).EditorCalls;
            }
        }

        /// <summary>
        /// Null or blank modes are counted under "unknown" and others are trimmed, so " fix " and
        /// "fix" share a count. TryGetValue leaves previous at 0 for a new mode.
        /// </summary>
        public static void IncrementEditorCall(string mode)
        {
            lock (SyncRoot)
            {
                UsageMeterState state = LoadState();
                DailyUsage today = GetOrCreateToday(state);
                today.EditorCalls++;
                string normalizedMode = string.IsNullOrWhiteSpace(mode) ? "unknown" : mode.Trim();
                int previous;
                today.EditorCallsByMode.TryGetValue(normalizedMode, out previous);
                today.EditorCallsByMode[normalizedMode] = previous + 1;
                SaveState(state);
            }
        }

        /// <summary>
        /// Negative arguments are clamped to 0, so a run can never lower the totals. The run
        /// counter still rises when zero segments were accepted.
        /// </summary>
        public static void RecordAiPolishBatchRun(int acceptedSegments, int promptTokens, int completionTokens)
        {
            lock (SyncRoot)
            {
                UsageMeterState state = LoadState();
                DailyUsage today = GetOrCreateToday(state);
                today.AiPolishBatchRuns++;
                today.AiPolishBatchSegments += Math.Max(0, acceptedSegments);
                today.PromptTokens += Math.Max(0, promptTokens);
                today.CompletionTokens += Math.Max(0, completionTokens);
                SaveState(state);
            }
        }

        /// <summary>
        /// Same clamping as the polish run; the report counter rises only when reportWritten is
        /// true.
        /// </summary>
        public static void RecordAiQaBatchRun(int checkedSegments, int llmCandidateSegments, int promptTokens, int completionTokens, bool reportWritten)
        {
            lock (SyncRoot)
            {
                UsageMeterState state = LoadState();
                DailyUsage today = GetOrCreateToday(state);
                today.AiQaBatchRuns++;
                today.AiQaCheckedSegments += Math.Max(0, checkedSegments);
                today.AiQaLlmCandidateSegments += Math.Max(0, llmCandidateSegments);
                today.PromptTokens += Math.Max(0, promptTokens);
                today.CompletionTokens += Math.Max(0, completionTokens);
                if (reportWritten)
                {
                    today.AiQaReports++;
                }
                SaveState(state);
            }
        }

        /// <summary>
        /// Replaces a missing or null entry for today before pruning. Pruning rebuilds the
        /// dictionary but keeps the same DailyUsage objects, so the returned reference still
        /// belongs to the state that gets saved.
        /// </summary>
        private static DailyUsage GetOrCreateToday(UsageMeterState state)
        {
            string key = DateTime.Now.ToString("yyyy-MM-dd");
            DailyUsage today;
            if (!state.Days.TryGetValue(key, out today) || today == null)
            {
                today = new DailyUsage();
                state.Days[key] = today;
            }
            PruneOldDays(state);
            return today;
        }

        /// <summary>
        /// A null day is treated as all zeros.
        /// </summary>
        private static UsageMeterSnapshot BuildSnapshot(string dayKey, DailyUsage day, bool integrityFault)
        {
            day = day ?? new DailyUsage();
            return new UsageMeterSnapshot
            {
                DayKey = dayKey,
                IntegrityFault = integrityFault,
                EditorCalls = day.EditorCalls,
                EditorCallsByMode = new Dictionary<string, int>(
                    day.EditorCallsByMode ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase),
                AiPolishBatchRuns = day.AiPolishBatchRuns,
                AiPolishBatchSegments = day.AiPolishBatchSegments,
                AiQaBatchRuns = day.AiQaBatchRuns,
                AiQaCheckedSegments = day.AiQaCheckedSegments,
                AiQaLlmCandidateSegments = day.AiQaLlmCandidateSegments,
                AiQaReports = day.AiQaReports,
                PromptTokens = day.PromptTokens,
                CompletionTokens = day.CompletionTokens
            };
        }

        /// <summary>
        /// Has side effects: besides returning state, it may record security events and rewrite
        /// both files.
        /// </summary>
        private static UsageMeterState LoadState()
        {
            bool primaryExists;
            bool primaryValid;
            bool mirrorExists;
            bool mirrorValid;
            UsageMeterState primary = LoadStateFromPath(MeterPath, out primaryExists, out primaryValid);
            UsageMeterState mirror = LoadStateFromPath(MirrorMeterPath, out mirrorExists, out mirrorValid);
            // Covers every way a present file can fail: unreadable, unparsable, deserializing to
            // null, or having a signature that does not match.
            if (primaryExists && !primaryValid)
            {
                AntiAbuseMonitor.RecordSecurityEvent(
                    "usage_meter_tampered",
                    "medium",
                    details: new
                    {
                        source = "primary"
                    });
            }
            if (mirrorExists && !mirrorValid)
            {
                AntiAbuseMonitor.RecordSecurityEvent(
                    "usage_meter_tampered",
                    "medium",
                    details: new
                    {
                        source = "mirror"
                    });
            }

            // With both copies valid, the per-field maxima are kept and written back so both files
            // agree again.
            if (primaryValid && mirrorValid)
            {
                UsageMeterState merged = MergeStates(primary, mirror);
                SaveState(merged);
                return merged;
            }

            // Rewriting from the one valid copy restores the missing or rejected copy.
            if (primaryValid)
            {
                SaveState(primary);
                return primary;
            }

            if (mirrorValid)
            {
                SaveState(mirror);
                return mirror;
            }

            // A blank state with no fault means first use with no files. The fault flag is set
            // only when a file existed but no copy verified.
            return new UsageMeterState
            {
                IntegrityFault = primaryExists || mirrorExists
            };
        }

        /// <summary>
        /// exists is set before parsing, so a present but broken file reports exists true and valid
        /// false. Any exception is swallowed and gives a null result. Days is filled in before
        /// verification, so a missing map signs the same as an empty one.
        /// </summary>
        private static UsageMeterState LoadStateFromPath(string path, out bool exists, out bool valid)
        {
            exists = false;
            valid = false;
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                exists = true;
                UsageMeterState state = JsonConvert.DeserializeObject<UsageMeterState>(File.ReadAllText(path));
                if (state == null)
                {
                    return null;
                }
                if (state.Days == null)
                {
                    state.Days = new Dictionary<string, DailyUsage>(StringComparer.Ordinal);
                }
                valid = AntiAbuseMonitor.VerifyLocalSignature(BuildSignaturePayload(state), state.StateSignature);
                return valid ? state : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The signature is stored on the state object before either write, so both files carry the
        /// same signature. If the primary write throws, the mirror is not written, and the error
        /// does not reach the caller.
        /// </summary>
        private static void SaveState(UsageMeterState state)
        {
            try
            {
                state.StateSignature = AntiAbuseMonitor.ComputeLocalSignature(BuildSignaturePayload(state));
                WriteStateFile(MeterPath, state);
                WriteStateFile(MirrorMeterPath, state);
            }
            catch
            {
                // Metering failures are ignored so they do not interrupt the caller.
            }
        }

        /// <summary>
        /// Writes to a .tmp file first, then deletes the target and moves the temp file into place.
        /// Between the delete and the move, the target path briefly does not exist.
        /// </summary>
        private static void WriteStateFile(string path, UsageMeterState state)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(state, Formatting.Indented));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tempPath, path);
        }

        /// <summary>
        /// Taking the maximum rather than the sum keeps identical copies from double counting. It
        /// also keeps a copy with lower counts from lowering the total. For example, EditorCalls of
        /// 7 in the primary and 5 in the mirror merge to 7. SchemaVersion takes the larger value,
        /// with a missing side counted as 1.
        /// </summary>
        private static UsageMeterState MergeStates(UsageMeterState left, UsageMeterState right)
        {
            UsageMeterState merged = new UsageMeterState
            {
                SchemaVersion = Math.Max(left?.SchemaVersion ?? 1, right?.SchemaVersion ?? 1)
            };

            MergeDaysInto(merged, left);
            MergeDaysInto(merged, right);
            return merged;
        }

        /// <summary>
        /// Days present only in the source are created in the target. Mode counts merge key by key
        /// through the target's case-insensitive dictionary, also by maximum.
        /// </summary>
        private static void MergeDaysInto(UsageMeterState target, UsageMeterState source)
        {
            if (target == null || source?.Days == null)
            {
                return;
            }

            foreach (KeyValuePair<string, DailyUsage> pair in source.Days)
            {
                DailyUsage targetDay;
                if (!target.Days.TryGetValue(pair.Key, out targetDay) || targetDay == null)
                {
                    targetDay = new DailyUsage();
                    target.Days[pair.Key] = targetDay;
                }

                DailyUsage sourceDay = pair.Value ?? new DailyUsage();
                targetDay.EditorCalls = Math.Max(targetDay.EditorCalls, sourceDay.EditorCalls);
                targetDay.AiPolishBatchRuns = Math.Max(targetDay.AiPolishBatchRuns, sourceDay.AiPolishBatchRuns);
                targetDay.AiPolishBatchSegments = Math.Max(targetDay.AiPolishBatchSegments, sourceDay.AiPolishBatchSegments);
                targetDay.AiQaBatchRuns = Math.Max(targetDay.AiQaBatchRuns, sourceDay.AiQaBatchRuns);
                targetDay.AiQaCheckedSegments = Math.Max(targetDay.AiQaCheckedSegments, sourceDay.AiQaCheckedSegments);
                targetDay.AiQaLlmCandidateSegments = Math.Max(targetDay.AiQaLlmCandidateSegments, sourceDay.AiQaLlmCandidateSegments);
                targetDay.AiQaReports = Math.Max(targetDay.AiQaReports, sourceDay.AiQaReports);
                targetDay.PromptTokens = Math.Max(targetDay.PromptTokens, sourceDay.PromptTokens);
                targetDay.CompletionTokens = Math.Max(targetDay.CompletionTokens, sourceDay.CompletionTokens);
                if (sourceDay.EditorCallsByMode != null)
                {
                    foreach (KeyValuePair<string, int> modePair in sourceDay.EditorCallsByMode)
                    {
                        int previous;
                        targetDay.EditorCallsByMode.TryGetValue(modePair.Key, out previous);
                        targetDay.EditorCallsByMode[modePair.Key] = Math.Max(previous, modePair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the canonical signed text, using invariant culture so the result does not depend
        /// on machine locale. It starts with "schema=N". Each day, in ordinal key order, adds the
        /// line
        /// "key|editor|polishRuns|polishSegments|qaRuns|qaChecked|qaCandidates|qaReports|prompt|completion",
        /// then one "mode|key|mode|count" line per mode. A day with only 3 editor calls gives
        /// "key|3|0|0|0|0|0|0|0|0". Changing this layout makes every existing file fail
        /// verification.
        /// </summary>
        private static string BuildSignaturePayload(UsageMeterState state)
        {
            if (state == null)
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();
            lines.Add("schema=" + state.SchemaVersion.ToString(CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, DailyUsage> pair in (state.Days ?? new Dictionary<string, DailyUsage>(StringComparer.Ordinal)).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                DailyUsage day = pair.Value ?? new DailyUsage();
                lines.Add(string.Join("|", new[]
                {
                    pair.Key,
                    day.EditorCalls.ToString(CultureInfo.InvariantCulture),
                    day.AiPolishBatchRuns.ToString(CultureInfo.InvariantCulture),
                    day.AiPolishBatchSegments.ToString(CultureInfo.InvariantCulture),
                    day.AiQaBatchRuns.ToString(CultureInfo.InvariantCulture),
                    day.AiQaCheckedSegments.ToString(CultureInfo.InvariantCulture),
                    day.AiQaLlmCandidateSegments.ToString(CultureInfo.InvariantCulture),
                    day.AiQaReports.ToString(CultureInfo.InvariantCulture),
                    day.PromptTokens.ToString(CultureInfo.InvariantCulture),
                    day.CompletionTokens.ToString(CultureInfo.InvariantCulture)
                }));
                // Modes are ordered case-insensitively, matching the dictionary's own comparer.
                foreach (KeyValuePair<string, int> modePair in (day.EditorCallsByMode ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    lines.Add("mode|" + pair.Key + "|" + modePair.Key + "|" + modePair.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Does nothing until more than 120 days are stored, then keeps the 90 newest keys. For
        /// example, 121 days drop to 90, and pruning next happens once the count passes 120 again,
        /// not on every call.
        /// </summary>
        private static void PruneOldDays(UsageMeterState state)
        {
            if (state == null || state.Days == null || state.Days.Count <= 120)
            {
                return;
            }

            Dictionary<string, DailyUsage> pruned = state.Days
                .OrderByDescending(pair => pair.Key, StringComparer.Ordinal)
                .Take(90)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            state.Days = pruned;
        }
    }

    /// <summary>
    /// String constants for how an API profile was chosen.
    /// </summary>
    public static class ApiProfileSelectionSource
    {
        public const string Auto = "Auto";
        public const string Manual = "Manual";
    }

    /// <summary>
    /// Contract for recording TokenUsage entries, querying them by date, by project id or in full,
    /// and checking them against an integer budget.
    /// </summary>
    public interface ITokenTracker
    {
        void LogUsage(TokenUsage usage);
        TokenUsage GetDailyUsage(DateTime date);
        TokenUsage GetProjectUsage(string projectId);
        List<TokenUsage> GetAllUsage();
        bool IsOverBudget(int budgetLimit);
    }

    /// <summary>
    /// As the first member, Active is the value of a default or unassigned field of this enum type.
    /// </summary>
    public enum LicenseLeaseRuntimeStatus
    {
        Active,
        Grace,
        Expired,
        MissingLicenseKey,
        Error,
        AuthFailed,
        Blocked
    }

    /// <summary>
    /// Tier names as plain string constants; any comparison with them is on the exact text.
    /// </summary>
    public static class ProductAccessTiers
    {
        public const string Internal = "Internal";
        public const string Licensed = "Licensed";
        public const string Trial = "Trial";
        public const string Free = "Free";
    }

    /// <summary>
    /// String constants for how a style guide was chosen, with the same values as
    /// ApiProfileSelectionSource.
    /// </summary>
    public static class StyleGuideSelectionSource
    {
        public const string Auto = "Auto";
        public const string Manual = "Manual";
    }
}
