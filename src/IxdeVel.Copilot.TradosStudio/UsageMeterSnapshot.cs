/*
 * Mutable holder of usage counters: editor calls, batch runs and segment counts for the AI polish
 * and QA features, generated reports, and prompt and completion token totals, stamped with a
 * DayKey string and an integrity flag.
 */
using System;
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio
{
    public sealed class UsageMeterSnapshot
    {
        /// <summary>
        /// Mode keys compare case-insensitively, so keys that differ only in case share one count.
        /// </summary>
        public Dictionary<string, int> EditorCallsByMode { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public string DayKey { get; set; }
        public bool IntegrityFault { get; set; }
        public int EditorCalls { get; set; }
        public int AiPolishBatchRuns { get; set; }
        public int AiPolishBatchSegments { get; set; }
        public int AiQaBatchRuns { get; set; }
        public int AiQaCheckedSegments { get; set; }
        public int AiQaLlmCandidateSegments { get; set; }
        public int AiQaReports { get; set; }
        public int PromptTokens { get; set; }
        public int CompletionTokens { get; set; }
    }
}
