/*
 * Plain data holders for rows of the usage CSVs: TokenUsage holds the token counts, model and cost
 * of one request or of a summed set, and FileTokenUsage holds one file's segment count and token
 * and cost estimates.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// One row of ai_token_usage.csv (LocalCsvTokenTracker), or a sum of rows.
    /// </summary>
    public class TokenUsage
    {
        public DateTime Timestamp { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string Mode { get; set; }
        public int PromptTokens { get; set; }
        public int PromptCacheHitTokens { get; set; }
        public int PromptCacheMissTokens { get; set; }
        public int CompletionTokens { get; set; }
        /// <summary>
        /// Computed, not stored. The cache hit and miss counts are not added in, so 1200 prompt
        /// plus 300 completion gives 1500.
        /// </summary>
        public int TotalTokens => PromptTokens + CompletionTokens;
        public string ModelName { get; set; }
        public double EstimatedCost { get; set; }
    }

    /// <summary>
    /// One row of ai_file_usage.csv (LocalCsvTokenTracker).
    /// </summary>
    public class FileTokenUsage
    {
        public DateTime Timestamp { get; set; }
        public string ProjectName { get; set; }
        public string FileName { get; set; }
        public int TotalSegments { get; set; }
        public int EstimatedTokens { get; set; }
        public double EstimatedCost { get; set; }
    }
}
