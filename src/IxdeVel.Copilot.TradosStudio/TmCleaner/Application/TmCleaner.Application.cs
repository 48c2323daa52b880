/*
 * Declares the service contracts of the TM cleaner and the shared enums they exchange. The
 * interfaces cover reading and writing translation units, local QA and LLM auditing, and storing
 * findings, pending edits, revisions and ignored findings. They also cover loading and saving
 * projects. ITmCleanerTaskCoordinator differs from the rest: its Enqueue methods return nothing
 * and report back through events, while the other services return their results directly. The
 * enums in the Contracts namespace carry explicit integer values, so their numbers stay fixed if
 * members are reordered.
 */
using System;
using System.Collections.Generic;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Application
{
    /// <summary>
    /// Load takes no path, so where the single TmCleanerApiConfig is kept is left to the
    /// implementation.
    /// </summary>
    public interface ITmCleanerApiConfigService
    {
        TmCleanerApiConfig Load();
        void Save(TmCleanerApiConfig config);
    }

    /// <summary>
    /// Stores findings the user ignored; IsSuppressed and FindSimilarExamples read that store back
    /// for later audits.
    /// </summary>
    public interface ITmCleanerFalsePositiveStore
    {
        /// <summary>
        /// Returns a long, the same type DeleteRecord takes as its id. This overload omits the
        /// cultures and profile that the next overload and IsSuppressed accept.
        /// </summary>
        long RecordIgnoredFinding(string tmPath, TmCleanerFinding finding);
        long RecordIgnoredFinding(string tmPath, TmCleanerFinding finding, string sourceCulture, string targetCulture, string profile);
        IReadOnlyList<TmCleanerLearningRecord> ListRecords(int maxCount);
        bool DeleteRecord(long id);
        int ImportRecords(IEnumerable<TmCleanerLearningRecord> records);
        IReadOnlyList<TmCleanerFewShotExample> FindSimilarExamples(string tmPath, TmCleanerAuditItem item, int maxCount, TmCleanerLearningReferenceMode referenceMode);
        bool IsSuppressed(string tmPath, TmCleanerFinding finding, string sourceCulture, string targetCulture, string profile);
    }

    public interface ITmCleanerFindingService
    {
        void UpsertFinding(TmCleanerFinding finding);
        void UpsertFindings(IEnumerable<TmCleanerFinding> findings);
        IReadOnlyList<TmCleanerFinding> ListFindings();
        /// <summary>
        /// Pages by offset and limit. Status and runId are optional and default to null, and
        /// ListFindingRunIds supplies the run ids a caller can pass here.
        /// </summary>
        TmCleanerSessionPage<TmCleanerFinding> ListFindingPage(int offset, int limit, TmCleanerFindingStatus? status = null, string runId = null);
        IReadOnlyList<TmCleanerFinding> ListFindingsByKeys(IEnumerable<string> findingKeys);
        /// <summary>
        /// tuGuid and status default to null, so a caller can look up by tuId alone.
        /// </summary>
        IReadOnlyList<TmCleanerFinding> ListFindingsByTu(string tuId, string tuGuid = null, TmCleanerFindingStatus? status = null);
        IReadOnlyList<string> ListFindingRunIds();
        void ClearFindings();
    }

    /// <summary>
    /// Both legacy importers take the source file plus the active TM path and return the same
    /// TmCleanerFindingImportResult type.
    /// </summary>
    public interface ITmCleanerLegacyFindingImportService
    {
        TmCleanerFindingImportResult ImportOpenFindings(string sqliteFilePath, string activeTmPath);
    }

    public interface ITmCleanerLegacyProjectImportService
    {
        TmCleanerFindingImportResult ImportProject(string projectFilePath, string activeTmPath);
    }

    public interface ITmCleanerLlmAuditService
    {
        /// <summary>
        /// Produces one finding per audit item. It takes a cancellation token and an optional log
        /// callback, the same shape TestConnectionAsync uses with a string result.
        /// </summary>
        System.Threading.Tasks.Task<TmCleanerFinding> AuditAsync(
            TmCleanerAuditItem item,
            TmCleanerApiConfig config,
            string tmPath,
            System.Threading.CancellationToken cancellationToken,
            Action<string> monitorLog = null);

        System.Threading.Tasks.Task<string> TestConnectionAsync(
            TmCleanerApiConfig config,
            System.Threading.CancellationToken cancellationToken,
            Action<string> monitorLog = null);
    }

    /// <summary>
    /// Inspect checks one unit, given either as an audit item or as raw id, source and target.
    /// InspectBatchConsistency instead receives the whole list at once.
    /// </summary>
    public interface ITmCleanerLocalQaService
    {
        IReadOnlyList<TmCleanerFinding> Inspect(TmCleanerAuditItem item);
        IReadOnlyList<TmCleanerFinding> Inspect(string tuId, string source, string target);
        IReadOnlyList<TmCleanerFinding> InspectBatchConsistency(IReadOnlyList<TmCleanerAuditItem> items);
    }

    public interface ITmCleanerMonitorSink
    {
        void AppendLog(string message);
    }

    public interface ITmCleanerPendingService
    {
        void AddPending(TmCleanerPendingChange change);
        /// <summary>
        /// A pending entry is identified by tuId together with its action, not by tuId alone.
        /// </summary>
        bool RemovePending(string tuId, TmCleanerPendingAction action);
        IReadOnlyList<TmCleanerPendingChange> ListPending();
        void ClearPending();
    }

    public interface ITmCleanerProjectService
    {
        TmCleanerProjectModel LoadProject(string projectFilePath);
        void SaveProject(TmCleanerProjectModel projectModel);
        TmCleanerProjectValidationResult ValidateProject(TmCleanerProjectModel projectModel);
    }

    public interface ITmCleanerRevisionService
    {
        void AppendRevision(TmCleanerRevisionEntry entry);
        IReadOnlyList<TmCleanerRevisionEntry> ListRevisions();
    }

    /// <summary>
    /// The Enqueue methods return nothing, so logs, progress, findings, save completion and task
    /// state reach callers only through these events. IsBusy and IsAuditPaused expose the running
    /// state that PauseAudit, ResumeAudit and CancelCurrentTask act on.
    /// </summary>
    public interface ITmCleanerTaskCoordinator
    {
        event EventHandler<TmCleanerLogEventArgs> LogReceived;
        event EventHandler<TmCleanerProgressEventArgs> ProgressChanged;
        event EventHandler<TmCleanerFindingEventArgs> FindingReceived;
        event EventHandler<TmCleanerFindingsEventArgs> FindingsReceived;
        event EventHandler<TmCleanerSaveCompletedEventArgs> SaveCompleted;
        event EventHandler<TmCleanerTaskStateEventArgs> TaskStateChanged;
        bool IsBusy { get; }
        bool IsAuditPaused { get; }
        void EnqueueScopeAudit(IReadOnlyList<TmCleanerAuditItem> items, string scopeName, string tmPath = null);

        /// <summary>
        /// startMode defaults to Auto, and startTuId and maxTuCount default to 0, so a plain call
        /// passes only the TM path.
        /// </summary>
        void EnqueueFullTmAudit(string tmPath, TmCleanerFullTmStartMode startMode = TmCleanerFullTmStartMode.Auto, int startTuId = 0, int maxTuCount = 0);
        void EnqueueLocalQaAudit(IReadOnlyList<TmCleanerAuditItem> items, string scopeName);
        void EnqueueFullTmLocalQaAudit(string tmPath, TmCleanerFullTmStartMode startMode = TmCleanerFullTmStartMode.Auto, int startTuId = 0, int maxTuCount = 0);
        /// <summary>
        /// Takes the same TM path, operations and changedBy trio as ITmCleanerTmWriteService.Save.
        /// </summary>
        void EnqueueSave(string tmPath, IReadOnlyList<TmCleanerPendingChange> operations, string changedBy);
        void PauseAudit();
        void ResumeAudit();
        void CancelCurrentTask();
    }

    /// <summary>
    /// Bound to one TM: unlike ITmCleanerTmWriteService.Save, its Save takes no path. Reads go
    /// either by page, using offset, limit and field filters, or by a single tuId and tuGuid token.
    /// </summary>
    public interface ITmCleanerTmAccessor
    {
        TmCleanerTmAccessorKind Kind { get; }
        string DisplayName { get; }
        bool CanWrite { get; }
        int CountTranslationUnits();
        IReadOnlyList<TmCleanerTuSnapshot> ReadPage(int offset, int limit, IReadOnlyList<TmCleanerFieldFilter> filters);
        TmCleanerTuSnapshot ReadByToken(string tuId, string tuGuid);
        TmCleanerTmWriteResult Save(IEnumerable<TmCleanerPendingChange> operations, string changedBy);
    }

    public interface ITmCleanerTmReadService
    {
        IReadOnlyList<TmCleanerAuditItem> ReadAll(string tmPath, int maxCount);
    }

    public interface ITmCleanerTmWriteService
    {
        TmCleanerTmWriteResult Save(string tmPath, IEnumerable<TmCleanerPendingChange> operations, string changedBy);
    }
}

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    /// <summary>
    /// One inspection rule: it receives a TmCleanerRuleContext and returns a list of results, while
    /// RuleId, Category and DefaultSeverity describe the rule itself.
    /// </summary>
    public interface ITmCleanerRule
    {
        string RuleId { get; }
        string Category { get; }
        TmCleanerFindingSeverity DefaultSeverity { get; }
        IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context);
    }

    public enum TmCleanerEvidenceSide
    {
        Source = 0,
        Target = 1
    }

    public enum TmCleanerFieldFilterOperator
    {
        Equals = 0,
        Contains = 1,
        DoesNotContain = 2,
        DateRange = 3,
        IsEmpty = 4,
        IsNotEmpty = 5
    }

    /// <summary>
    /// Ordered Low &lt; Medium &lt; High, so comparing the numeric values ranks severity.
    /// </summary>
    public enum TmCleanerFindingSeverity
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    public enum TmCleanerFindingStatus
    {
        Open = 0,
        Closed = 1,
        Skipped = 2
    }

    /// <summary>
    /// Auto is 0, both the enum's default value and the default startMode on the coordinator's
    /// full-TM methods.
    /// </summary>
    public enum TmCleanerFullTmStartMode
    {
        Auto = 0,
        Checkpoint = 1,
        ConfiguredTuId = 2,
        StartFromBeginning = 3,
        AfterCurrentMaxFindingTuId = 4
    }
    public enum TmCleanerLearningReferenceMode { None = 0, CurrentTm = 1, Global = 2 }

    /// <summary>
    /// Delete is 3. An action field that no constructor sets reads as UpdateSource, the zero value.
    /// </summary>
    public enum TmCleanerPendingAction
    {
        UpdateSource = 0,
        UpdateTarget = 1,
        UpdateBoth = 2,
        Delete = 3
    }

    public enum TmCleanerReviewStatus
    {
        New = 0,
        Reviewed = 1,
        Approved = 2,
        Rejected = 3,
        Deferred = 4
    }

    /// <summary>
    /// LocalQaThenLlm is its own value; the members are not bit flags to be combined.
    /// </summary>
    public enum TmCleanerScanMode
    {
        LocalQa = 0,
        Llm = 1,
        LocalQaThenLlm = 2
    }

    public enum TmCleanerScanScope
    {
        CurrentTu = 0,
        SelectedTus = 1,
        CurrentPage = 2,
        FullTm = 3
    }
}
