/*
 * Declares enumerations for the cleaner's infrastructure: the full-TM audit kind, task kinds, text
 * diff kinds and keys naming text entries.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Internal, so it is visible only inside this assembly, unlike the public enums beside it.
    /// </summary>
    internal enum TmCleanerFullTmAuditKind
    {
        Llm,
        LocalQa
    }

    public enum TmCleanerTaskKind
    {
        /// <summary>
        /// Unknown has value 0, so an unset task kind reads as Unknown.
        /// </summary>
        Unknown,
        LlmAudit,
        LocalQa,
        Save
    }

    public enum TmCleanerTextDiffKind
    {
        /// <summary>
        /// Unchanged has value 0 and is the default diff kind.
        /// </summary>
        Unchanged,
        Removed,
        Added
    }

    public enum TmCleanerTextKey
    {
        /// <summary>
        /// Values are implicit from 0, so inserting a member shifts every later key's number.
        /// </summary>
        Findings,
        PendingList,
        PendingWritebackList,
        RevisionHistory,
        Writeback,
        FalsePositiveStore,
        FullTm,
        TranslationUnit,
        Source,
        Target,
        ReasonAndSuggestion,
        TargetVsSuggestion,
        SaveToTm,
        WritebackPreview,
        HealthReport,
        LearningStore,
        ReviewCurrentScope,
        ReviewFullTm,
        LocalQaCurrentScope,
        LocalQaFullTm,
        LocalRecheckPending,
        LlmRecheckPending,
        QueueDelete,
        ApplySuggestion,
        IgnoreFalsePositive,
        RestoreTmPage
    }
}
