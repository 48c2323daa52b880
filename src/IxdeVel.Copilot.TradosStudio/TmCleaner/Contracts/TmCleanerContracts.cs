/*
 * Declares the shared enumerations for the TM cleaner: reasons a unit is skipped, span roles, how
 * a TM is accessed, the ordered workflow steps and the levels of write risk.
 */
namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public enum TmCleanerSkipReason
    {
        InvalidTuId,
        InvalidTuGuid,
        TaggedSource,
        TaggedTarget,
        TuNotFound,
        UnsupportedAction,
        ValidationFailed,
        ApiError
    }

    public enum TmCleanerSpanRole
    {
        Missing,
        Extra,
        Changed,
        Context
    }

    public enum TmCleanerTmAccessorKind
    {
        FileBased,
        ServerBased
    }

    public enum TmCleanerWorkflowStep
    {
        /// <summary>
        /// Steps are numbered from 1, so default(TmCleanerWorkflowStep) is 0 and matches no named
        /// step.
        /// </summary>
        SelectTm = 1,
        SelectScanScope = 2,
        RunScan = 3,
        ReviewFindings = 4,
        ReviewPending = 5,
        WritebackOrExport = 6
    }

    public enum TmCleanerWriteRiskLevel
    {
        /// <summary>
        /// Implicit values rise from 0 to 3 in declared order, and Low is the default.
        /// </summary>
        Low,
        Medium,
        High,
        Blocked
    }
}
