/*
 * Data classes passed between the TM cleaner's services: read filters and unit snapshots, TM lock
 * data, persisted project settings, revisions, backups, write previews, writeback reports and
 * write outcomes. Each constructor gives every string and collection property a non-null value, so
 * new instances hold no null strings or lists until a caller assigns one. In this file only
 * TmCleanerProjectModel is annotated for Newtonsoft.Json, mapping properties to snake_case names
 * and hiding two alias properties. Properties no constructor sets, such as enums, counts and
 * flags, start at their type's zero value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    /// <summary>
    /// Operator is not set here, so a new filter uses Equals, its zero value. EndValue is a second
    /// bound beside Value, and DateRange is the enum's only range operator.
    /// </summary>
    public sealed class TmCleanerFieldFilter
    {
        public TmCleanerFieldFilter() { FieldName = string.Empty; Value = string.Empty; EndValue = string.Empty; }

        public string FieldName { get; set; }
        public TmCleanerFieldFilterOperator Operator { get; set; }
        public string Value { get; set; }
        public string EndValue { get; set; }
    }

    /// <summary>
    /// ExpiresAtUtc is two hours after construction, so one built at 10:00 UTC expires at 12:00
    /// UTC. The two times read the clock separately, so the gap can exceed two hours by the few
    /// ticks between reads.
    /// </summary>
    public sealed class TmCleanerTmLockInfo
    {
        public TmCleanerTmLockInfo()
        {
            TmPath = string.Empty;
            LockPath = string.Empty;
            UserName = string.Empty;
            MachineName = string.Empty;
            PluginVersion = string.Empty;
            SessionId = string.Empty;
            CreatedAtUtc = DateTime.UtcNow;
            ExpiresAtUtc = DateTime.UtcNow.AddHours(2);
        }

        public string TmPath { get; set; }
        public string LockPath { get; set; }
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public string PluginVersion { get; set; }
        public string SessionId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
    }

    /// <summary>
    /// Success and IsBlockedByActiveLock start false, and LockInfo starts as a fresh
    /// TmCleanerTmLockInfo, so even a failed result has a non-null LockInfo.
    /// </summary>
    public sealed class TmCleanerTmLockResult
    {
        public TmCleanerTmLockResult() { LockInfo = new TmCleanerTmLockInfo(); ErrorMessage = string.Empty; }

        public bool Success { get; set; }
        public bool IsBlockedByActiveLock { get; set; }
        public TmCleanerTmLockInfo LockInfo { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// One unit as read from a TM, carrying both TuId and TuGuid, the pair
    /// ITmCleanerTmAccessor.ReadByToken takes. Its field values travel as a single JSON string.
    /// </summary>
    public sealed class TmCleanerTuSnapshot
    {
        public TmCleanerTuSnapshot() { TuId = string.Empty; TuGuid = string.Empty; Source = string.Empty; Target = string.Empty; FieldValuesJson = string.Empty; }

        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string FieldValuesJson { get; set; }
    }

    /// <summary>
    /// Newtonsoft.Json creates the model through this constructor and then sets only the keys
    /// present, so any key missing from the file keeps the default assigned here.
    /// </summary>
    public sealed class TmCleanerProjectModel
    {
        public TmCleanerProjectModel()
        {
            ProjectPath = string.Empty;
            SdltmPath = string.Empty;
            TermPath = string.Empty;
            SdltmPaths = new List<string>();
            TermPaths = new List<string>();
            // Defaults to the public OpenAI v1 API base.
            BaseUrl = "https://api.openai.com/v1";
            ApiKey = string.Empty;
            ModelName = string.Empty;
            BatchSize = 50;
            NextOffset = 0;
            // Both offset maps compare keys ignoring case, so "Alpha" and "ALPHA" address one
            // entry. Newtonsoft.Json by default fills an existing dictionary in place, so a loaded
            // model keeps this comparer.
            NextOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            TmNameOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            OnlyShowErrors = true;
            MaxConcurrency = 20;
            TimeoutSeconds = 60;
            MaxRetries = 3;
            // Starts as an empty JObject, so any extra settings stored under the metadata key are
            // carried through load and save.
            Metadata = new JObject();
            Version = 1;
        }

        [JsonProperty("project_path")]
        public string ProjectPath { get; set; }

        [JsonProperty("sdltm_path")]
        public string SdltmPath { get; set; }

        [JsonProperty("term_path")]
        public string TermPath { get; set; }

        [JsonProperty("sdltm_paths")]
        public List<string> SdltmPaths { get; set; }

        [JsonProperty("term_paths")]
        public List<string> TermPaths { get; set; }

        [JsonProperty("base_url")]
        public string BaseUrl { get; set; }

        /// <summary>
        /// The API key is part of the serialized model, written under api_key like the other
        /// settings.
        /// </summary>
        [JsonProperty("api_key")]
        public string ApiKey { get; set; }

        [JsonProperty("model_name")]
        public string ModelName { get; set; }

        [JsonProperty("batch_size")]
        public int BatchSize { get; set; }

        /// <summary>
        /// NextOffset holds a single int, while NextOffsets and TmNameOffsets hold one int per key.
        /// </summary>
        [JsonProperty("next_offset")]
        public int NextOffset { get; set; }

        [JsonProperty("next_offsets")]
        public Dictionary<string, int> NextOffsets { get; set; }

        [JsonProperty("tm_name_offsets")]
        public Dictionary<string, int> TmNameOffsets { get; set; }

        [JsonProperty("only_show_errors")]
        public bool OnlyShowErrors { get; set; }

        [JsonProperty("max_concurrency")]
        public int MaxConcurrency { get; set; }

        [JsonProperty("timeout_seconds")]
        public int TimeoutSeconds { get; set; }

        [JsonProperty("max_retries")]
        public int MaxRetries { get; set; }

        [JsonProperty("metadata")]
        public JObject Metadata { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }

        /// <summary>
        /// TmPath and TbPath are unsaved aliases for SdltmPath and TermPath, so each value appears
        /// only once in the JSON. Their setters turn null into an empty string, while assigning
        /// SdltmPath or TermPath directly stores null as given.
        /// </summary>
        [JsonIgnore]
        public string TmPath { get { return SdltmPath; } set { SdltmPath = value ?? string.Empty; } }

        [JsonIgnore]
        public string TbPath { get { return TermPath; } set { TermPath = value ?? string.Empty; } }
    }

    /// <summary>
    /// One recorded change to a unit, with old and new values plus review and approval data. Action
    /// is not set here, so it reads UpdateSource until assigned. ReviewStatus starts at New, and
    /// ReviewedAtUtc and ApprovedAtUtc stay null until set.
    /// </summary>
    public sealed class TmCleanerRevisionEntry
    {
        public TmCleanerRevisionEntry()
        {
            TuId = string.Empty;
            TuGuid = string.Empty;
            Field = string.Empty;
            OldValue = string.Empty;
            NewValue = string.Empty;
            OriginalSource = string.Empty;
            OriginalTarget = string.Empty;
            ModifiedTarget = string.Empty;
            FieldValuesJson = string.Empty;
            ChangedBy = string.Empty;
            ReviewerId = string.Empty;
            ApprovedBy = string.Empty;
            SessionId = string.Empty;
            ReportId = string.Empty;
            BackupPath = string.Empty;
            WritebackReportPath = string.Empty;
            ChangedAtUtc = DateTime.UtcNow;
            ReviewStatus = TmCleanerReviewStatus.New;
        }

        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public string Field { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string OriginalSource { get; set; }
        public string OriginalTarget { get; set; }
        public string ModifiedTarget { get; set; }
        public string FieldValuesJson { get; set; }
        public string ChangedBy { get; set; }
        public DateTime ChangedAtUtc { get; set; }
        public TmCleanerPendingAction Action { get; set; }
        public TmCleanerReviewStatus ReviewStatus { get; set; }
        public string ReviewerId { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedAtUtc { get; set; }
        public string SessionId { get; set; }
        public string ReportId { get; set; }
        public string BackupPath { get; set; }
        public string WritebackReportPath { get; set; }
    }

    /// <summary>
    /// OriginalFileSize, OriginalLastWriteTimeUtc and TranslationUnitCount are not set here, so
    /// they start at 0, DateTime.MinValue and 0. IsFullBackup starts false.
    /// </summary>
    public sealed class TmCleanerBackupManifest
    {
        public TmCleanerBackupManifest()
        {
            OriginalTmPath = string.Empty;
            BackupFilePath = string.Empty;
            BackupMode = string.Empty;
            WarningMessage = string.Empty;
            PluginVersion = string.Empty;
            UserName = string.Empty;
            MachineName = string.Empty;
            PendingSummary = new List<TmCleanerBackupPendingSummary>();
            CreatedAtUtc = DateTime.UtcNow;
        }

        public string OriginalTmPath { get; set; }
        public string BackupFilePath { get; set; }
        public string BackupMode { get; set; }
        public bool IsFullBackup { get; set; }
        public string WarningMessage { get; set; }
        public long OriginalFileSize { get; set; }
        public DateTime OriginalLastWriteTimeUtc { get; set; }
        public int TranslationUnitCount { get; set; }
        public string PluginVersion { get; set; }
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public List<TmCleanerBackupPendingSummary> PendingSummary { get; set; }
    }

    /// <summary>
    /// Action is a string here, not a TmCleanerPendingAction, so it holds whatever text the writer
    /// supplies.
    /// </summary>
    public sealed class TmCleanerBackupPendingSummary
    {
        public TmCleanerBackupPendingSummary() { TuId = string.Empty; TuGuid = string.Empty; Action = string.Empty; Reason = string.Empty; }
        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public string Action { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Success and IsFullBackup start false and TranslationUnitCount starts at 0, so an unfilled
    /// result reads as a failure with no units.
    /// </summary>
    public sealed class TmCleanerBackupResult
    {
        public TmCleanerBackupResult()
        {
            BackupDirectory = string.Empty;
            BackupFilePath = string.Empty;
            ManifestPath = string.Empty;
            BackupMode = string.Empty;
            WarningMessage = string.Empty;
            ErrorMessage = string.Empty;
        }

        public bool Success { get; set; }
        public string BackupDirectory { get; set; }
        public string BackupFilePath { get; set; }
        public string ManifestPath { get; set; }
        public string BackupMode { get; set; }
        public bool IsFullBackup { get; set; }
        public string WarningMessage { get; set; }
        public string ErrorMessage { get; set; }
        public int TranslationUnitCount { get; set; }
    }

    /// <summary>
    /// Action reads UpdateSource and RiskLevel the zero value of TmCleanerWriteRiskLevel until
    /// assigned. Operation is a fresh TmCleanerPendingChange, so it is non-null from the start.
    /// </summary>
    public sealed class TmCleanerWritePreviewRow
    {
        public TmCleanerWritePreviewRow()
        {
            OperationKey = string.Empty;
            TuId = string.Empty;
            TuGuid = string.Empty;
            ReviewState = string.Empty;
            RiskReason = string.Empty;
            CurrentSource = string.Empty;
            CurrentTarget = string.Empty;
            ProposedSource = string.Empty;
            ProposedTarget = string.Empty;
            OriginalSource = string.Empty;
            OriginalTarget = string.Empty;
            FieldValuesJson = string.Empty;
            CurrentFieldValuesJson = string.Empty;
            Operation = new TmCleanerPendingChange();
        }

        public string OperationKey { get; set; }
        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public TmCleanerPendingAction Action { get; set; }
        public TmCleanerWriteRiskLevel RiskLevel { get; set; }
        public string ReviewState { get; set; }
        public string RiskReason { get; set; }
        public bool CurrentTuChanged { get; set; }
        public string CurrentSource { get; set; }
        public string CurrentTarget { get; set; }
        public string ProposedSource { get; set; }
        public string ProposedTarget { get; set; }
        public string OriginalSource { get; set; }
        public string OriginalTarget { get; set; }
        public string FieldValuesJson { get; set; }
        public string CurrentFieldValuesJson { get; set; }
        public TmCleanerPendingChange Operation { get; set; }
    }

    /// <summary>
    /// The counts are plain settable values, not derived from Rows, so whoever fills Rows must set
    /// them too. Adding three rows, for example, leaves TotalCount at 0.
    /// </summary>
    public sealed class TmCleanerWritePreviewResult
    {
        public TmCleanerWritePreviewResult() { Rows = new List<TmCleanerWritePreviewRow>(); }

        public List<TmCleanerWritePreviewRow> Rows { get; set; }
        public int TotalCount { get; set; }
        public int WritableCount { get; set; }
        public int BlockedCount { get; set; }
        public int HighRiskCount { get; set; }
        public int DeleteCount { get; set; }
        public int MediumRiskCount { get; set; }
        public int LowRiskCount { get; set; }
    }

    /// <summary>
    /// PreviewRows, Operations and Result start non-null, and IsSuccess and HasFullBackup start
    /// false. A report that is built but never completed therefore reads as unsuccessful.
    /// </summary>
    public sealed class TmCleanerWritebackReport
    {
        public TmCleanerWritebackReport()
        {
            ReportId = string.Empty;
            TmPath = string.Empty;
            ChangedBy = string.Empty;
            BackupFilePath = string.Empty;
            BackupManifestPath = string.Empty;
            BackupMode = string.Empty;
            BackupWarning = string.Empty;
            ErrorMessage = string.Empty;
            RecoveryInstructions = string.Empty;
            PreviewRows = new List<TmCleanerWritePreviewRow>();
            Operations = new List<TmCleanerPendingChange>();
            Result = new TmCleanerTmWriteResult();
            CreatedAtUtc = DateTime.UtcNow;
        }

        public string ReportId { get; set; }
        public string TmPath { get; set; }
        public string ChangedBy { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string BackupFilePath { get; set; }
        public string BackupManifestPath { get; set; }
        public string BackupMode { get; set; }
        public bool HasFullBackup { get; set; }
        public string BackupWarning { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string RecoveryInstructions { get; set; }
        public List<TmCleanerWritePreviewRow> PreviewRows { get; set; }
        public List<TmCleanerPendingChange> Operations { get; set; }
        public TmCleanerTmWriteResult Result { get; set; }
    }

    /// <summary>
    /// Success starts false, and the report directory, JSON path and XLSX path start empty until
    /// the report is written.
    /// </summary>
    public sealed class TmCleanerWritebackReportResult
    {
        public TmCleanerWritebackReportResult()
        {
            ReportDirectory = string.Empty;
            JsonPath = string.Empty;
            XlsxPath = string.Empty;
            ErrorMessage = string.Empty;
        }

        public bool Success { get; set; }
        public string ReportDirectory { get; set; }
        public string JsonPath { get; set; }
        public string XlsxPath { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// ExtraProperties compares keys ignoring case, so "Color" and "color" are one entry. The
    /// property is a settable IDictionary, so assigning another dictionary replaces that comparer.
    /// Index and Anchor start at 0 and the flags at false.
    /// </summary>
    public sealed class TmCleanerTagDisplayInput
    {
        public TmCleanerTagDisplayInput()
        {
            Marker = string.Empty;
            Type = string.Empty;
            TagId = string.Empty;
            TextEquivalent = string.Empty;
            Role = string.Empty;
            ExtraProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public int Index { get; set; }
        public string Marker { get; set; }
        public string Type { get; set; }
        public int Anchor { get; set; }
        public string TagId { get; set; }
        public string TextEquivalent { get; set; }
        public string Role { get; set; }
        public bool CanHide { get; set; }
        public bool IsSemanticText { get; set; }
        public bool IsUnsafe { get; set; }
        public IDictionary<string, string> ExtraProperties { get; set; }
    }

    /// <summary>
    /// Reason starts at the zero value of TmCleanerSkipReason; ReasonDetail is free text kept
    /// beside it.
    /// </summary>
    public sealed class TmCleanerSkippedItem
    {
        public TmCleanerSkippedItem() { TuId = string.Empty; TuGuid = string.Empty; ReasonDetail = string.Empty; }

        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public TmCleanerPendingAction Action { get; set; }
        public TmCleanerSkipReason Reason { get; set; }
        public string ReasonDetail { get; set; }
    }

    /// <summary>
    /// Counts and id lists are set independently: a result holding two SavedTuIds still shows
    /// SavedCount 0 unless that is set too. Unit ids and operation keys are also tracked in
    /// separate lists.
    /// </summary>
    public sealed class TmCleanerTmWriteResult
    {
        public TmCleanerTmWriteResult()
        {
            SavedTuIds = new List<string>();
            DeletedTuIds = new List<string>();
            SavedOperationKeys = new List<string>();
            DeletedOperationKeys = new List<string>();
            SkippedItems = new List<TmCleanerSkippedItem>();
            Message = string.Empty;
        }

        public int Attempted { get; set; }
        public int SavedCount { get; set; }
        public int DeletedCount { get; set; }
        public int SkippedCount { get; set; }
        public List<string> SavedTuIds { get; set; }
        public List<string> DeletedTuIds { get; set; }
        public List<string> SavedOperationKeys { get; set; }
        public List<string> DeletedOperationKeys { get; set; }
        public List<TmCleanerSkippedItem> SkippedItems { get; set; }
        public string Message { get; set; }
    }
}
