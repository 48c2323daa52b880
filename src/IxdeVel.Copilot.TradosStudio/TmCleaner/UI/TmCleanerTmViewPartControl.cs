/*
 * Declares the state of a Trados Studio view-part control: a Windows Forms UserControl that also
 * implements the integration API's IUIControl, written as a sealed partial class. Constants set
 * timing intervals in milliseconds, page and visible-item counts for the finding list, size caps
 * for locate caching and diff rendering, and height bounds for the review header and filters.
 * Fields hold TM cleaner service references, six Windows Forms timers, the controls of the review,
 * learning-store and settings areas, and many flags, counters, caches and queues. Some collections
 * have their own dedicated sync-root objects beside them.
 */
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.Desktop.IntegrationApi.Interfaces;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Core;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Both intervals are in milliseconds: 10000 is 10 seconds and the 30000 ceiling is 30
        /// seconds, three times the default.
        /// </summary>
        private const int DefaultRefreshIntervalMs = 10000;
        private const int MaxRefreshIntervalMs = 30000;
        /// <summary>
        /// These caps count entries, not bytes: up to 5000 in the locate cache and at most 500 per
        /// warmup batch, a tenth of the cache cap.
        /// </summary>
        private const int MaxLocateCacheEntries = 5000;
        private const int MaxExactLocateWarmupBatchSize = 500;
        private const int ExactLocateNeighborPageWindow = 2;
        /// <summary>
        /// 3200 ms is 3.2 seconds; the neighbor window just above is a page count of 2, not a time.
        /// </summary>
        private const int ExactLocatePageWaitMs = 3200;
        /// <summary>
        /// The background page size is four times the foreground one (2000 against 500); starting
        /// from the initial 300 and adding 500 per load-more step gives 800, then 1300.
        /// </summary>
        private const int FindingListPageSize = 500;
        private const int FindingListBackgroundPageSize = 2000;
        private const int FindingListInitialVisibleCount = 300;
        private const int FindingListLoadMoreCount = 500;
        /// <summary>
        /// All three are milliseconds: the 1200 detail debounce is four times the 300 native
        /// display debounce, and the 700 warning threshold lies between them.
        /// </summary>
        private const int FindingDetailDebounceMs = 1200;
        private const int UiPerformanceWarningMs = 700;
        private const int NativeFindingDisplayDebounceMs = 300;
        /// <summary>
        /// The three diff limits count different units: 2,500,000 cells, 24,000 characters and
        /// 6,000 tokens, so they are not interchangeable.
        /// </summary>
        private const int MaxDetailedFindingDiffCells = 2500000;
        private const int MaxInlineFindingDiffChars = 24000;
        private const int MaxRenderedFindingDiffTokens = 6000;
        private const int LocalQaInlineUiAppendLimit = 50;
        /// <summary>
        /// Header heights run from 240 to 520, with 170 counted as fixed rows; 0.70 of an 800-unit
        /// height is 560, which is more than the 520 maximum.
        /// </summary>
        private const int ReviewHeaderMaxHeight = 520;
        private const int ReviewHeaderMinHeight = 240;
        private const int ReviewHeaderFixedRowsHeight = 170;
        private const double ReviewHeaderMaxUsableFraction = 0.70d;
        private const int SegmentEditorPreferredHeightCap = 600;
        private const int ReviewHeaderCompactMainMinHeight = 360;
        /// <summary>
        /// Filter heights span 86 to 360; ten list items at the base height of 24 take 240.
        /// </summary>
        private const int FindingFilterMinHeight = 86;
        private const int FindingFilterMaxHeight = 360;
        private const int FindingListBaseItemHeight = 24;
        /// <summary>
        /// 1073741824 bytes is 1024 × 1024 × 1024, exactly 1 GiB; declaring it long lets it compare
        /// directly with long byte counts such as file lengths.
        /// </summary>
        private const long LargeTmLightweightBackupThresholdBytes = 1073741824L;
        private const string UnknownWorkspaceKey = "tm-viewpart-unknown";

        /// <summary>
        /// Only the feature flags are readonly among the service fields; C# lets a readonly field
        /// be assigned only in a constructor or initializer, while the service fields below can be
        /// reassigned at any time.
        /// </summary>
        private readonly TmCleanerFeatureFlags _featureFlags;
        private TmCleanerWorkspaceStateService _workspaceStateService;
        private ITmCleanerPendingService _pendingService;
        private ITmCleanerRevisionService _revisionService;
        private ITmCleanerFindingService _findingService;
        private ITmCleanerLocalQaService _localQaService;
        private ITmCleanerFalsePositiveStore _falsePositiveStore;
        private ITmCleanerLegacyFindingImportService _legacyFindingImportService;
        private ITmCleanerApiConfigService _apiConfigService;
        private ITmCleanerTaskCoordinator _taskCoordinator;
        private ITmCleanerTmWriteService _tmWriteService;
        private TmCleanerExportService _exportService;
        private TmCleanerBackupService _backupService;
        private TmCleanerWritePreviewService _writePreviewService;
        private TmCleanerWritebackReportService _writebackReportService;
        private TmHealthReportService _healthReportService;
        private TmCleanerTmLockService _tmLockService;
        private TmCleanerGuideTermConfigStore _guideTermConfigStore;
        /// <summary>
        /// With System.Windows.Forms imported and no other timer namespace, Timer here is the
        /// Windows Forms timer, whose Tick event is raised on the UI thread; being readonly, each
        /// timer instance is fixed once constructed.
        /// </summary>
        private readonly Timer _refreshTimer;
        private readonly Timer _heartbeatTimer;
        private readonly Timer _findingRefreshTimer;
        private readonly Timer _autoLocateTimer;
        private readonly Timer _nativeFindingDisplayTimer;
        private readonly Timer _findingDetailTimer;
        private readonly TmCleanerMonitorConsoleControl _monitorConsole;
        /// <summary>
        /// A list of parameterless delegates, kept in the order they are added.
        /// </summary>
        private readonly List<Action> _uiLanguageRefreshActions;

        private readonly Label _tmPathLabel;
        private readonly Label _activeTuLabel;
        private readonly Label _selectionLabel;
        private readonly TmCleanerSegmentEditorControl _sourceTextBox;
        private readonly TmCleanerSegmentEditorControl _targetTextBox;
        private readonly ListBox _pendingList;
        private readonly ListBox _findingList;
        private readonly TextBox _findingDetailTextBox;
        private readonly RichTextBox _findingDiffBox;
        private Font _findingMetaFont;
        private readonly ListBox _revisionList;
        private readonly DataGridView _learningStoreGrid;
        private readonly TextBox _learningDetailTextBox;
        private readonly Label _statusLabel;

        private readonly Button _queueSourceButton;
        private readonly Button _queueTargetButton;
        private readonly Button _queueBothButton;
        private readonly Button _queueDeleteButton;
        private readonly Button _runLlmScopeButton;
        private readonly Button _runLlmFullButton;
        private readonly Button _pauseLlmButton;
        private readonly Button _resumeLlmButton;
        private readonly Button _cancelTaskButton;
        private readonly Button _runLocalQaButton;
        private readonly Button _runLocalQaFullButton;
        private readonly Button _importLlmFindingsButton;
        private readonly Button _locateFindingButton;
        private readonly Button _restoreTmPageButton;
        private readonly Button _applyFindingFixButton;
        private readonly Button _rejectAllDiffButton;
        private readonly Button _acceptAllDiffButton;
        private readonly Button _ignoreFindingButton;
        private readonly Button _handledNativeButton;
        private readonly Button _withdrawPendingButton;
        private readonly Button _refreshFindingsButton;
        private readonly Button _clearFindingsButton;
        private readonly Button _exportQaReportButton;
        private readonly Button _exportRevisionHistoryButton;
        private readonly Button _exportLearningStoreButton;

        private readonly Button _refreshLearningStoreButton;
        private readonly Button _addLearningRecordButton;
        private readonly Button _deleteLearningRecordButton;
        private readonly Button _importLearningStoreButton;
        private readonly Button _exportLearningStoreTabButton;
        private readonly Button _saveButton;
        private readonly Button _clearButton;
        private readonly Button _reviewPendingLocalButton;
        private readonly Button _reviewPendingLlmButton;
        private readonly Button _reviewLocalQaWithLlmButton;
        private readonly Button _moreActionsButton;
        private readonly Label _workflowStepLabel;
        private readonly ComboBox _findingCategoryFilter;
        private readonly ComboBox _findingOriginFilter;
        private readonly ComboBox _findingIssueFilter;
        private readonly ComboBox _findingSeverityFilter;
        private readonly ComboBox _findingReviewFilter;
        private readonly ComboBox _findingSortBox;
        private readonly NumericUpDown _fontSizeBox;
        private readonly CheckBox _showNonPrintingCharactersBox;

        private readonly ComboBox _uiLanguageBox;

        // Inline API settings controls live inside this ViewPart.
        private readonly TextBox _baseUrlTextBox;
        private readonly TextBox _apiKeyTextBox;
        private readonly TextBox _modelTextBox;
        private readonly TextBox _changedByTextBox;
        private readonly NumericUpDown _timeoutBox;
        private readonly NumericUpDown _retriesBox;
        private readonly NumericUpDown _fullTmBatchSizeBox;
        private readonly NumericUpDown _fullTmStartTuIdBox;
        private readonly NumericUpDown _findingsRefreshIntervalBox;
        private readonly NumericUpDown _maxParallelRequestsBox;
        private readonly ComboBox _reasonLanguageBox;
        private readonly ComboBox _learningReferenceModeBox;
        private readonly CheckBox _autoLocateEnabledBox;
        private readonly TextBox _systemPromptTextBox;
        private readonly TextBox _userPromptTextBox;
        private readonly TextBox _storageRootTextBox;
        private readonly Button _browseStorageRootButton;
        private readonly Button _saveSettingsButton;
        private readonly Button _resetSettingsButton;
        private readonly Button _testLlmConnectionButton;
        private readonly DataGridView _styleGuideGrid;
        private readonly DataGridView _terminologyGrid;
        private readonly TextBox _guideTermDetailTextBox;
        private readonly Button _refreshGuideTermButton;
        private readonly Button _addStyleGuideButton;
        private readonly Button _editStyleGuideButton;
        private readonly Button _toggleStyleGuideButton;
        private readonly Button _deleteStyleGuideButton;
        private readonly Button _addTerminologyButton;
        private readonly Button _editTerminologyButton;
        private readonly Button _toggleTerminologyButton;
        private readonly Button _deleteTerminologyButton;
        private readonly Button _importGuideTermButton;
        private readonly Button _exportGuideTermButton;
        private readonly ContextMenuStrip _findingContextMenu;
        private readonly ContextMenuStrip _pendingContextMenu;
        /// <summary>
        /// Readonly, so the disabled-reason text is fixed once the constructor has run.
        /// </summary>
        private readonly string _disabledReason;

        private string _lastActiveTuToken;
        private string _lastWorkspaceKey;
        private TmCleanerTmContextSnapshot _context;
        private int _refreshFailureCount;
        private bool _isSaveInProgress;
        private bool _isLlmAuditInProgress;
        private bool _isLlmAuditPaused;
        /// <summary>
        /// Several flags are int rather than bool (this one, _findingCacheLoadInProgress,
        /// _contextVisibleRowsRefreshInProgress, _findingBackgroundUpsertInProgress,
        /// _deferredMutationInProgress, _warmupStarted and _retentionCleanupStarted); an int can be
        /// used with System.Threading.Interlocked, which has no bool overloads.
        /// </summary>
        private int _findingRefreshScheduled;
        private int _findingCacheLoadInProgress;
        /// <summary>
        /// Request id counters such as this one, _findingToTmLocateRequestId and
        /// _findingDiffResolveRequestId are plain ints that start at 0.
        /// </summary>
        private int _findingDetailResolveRequestId;
        private NativeFindingDisplayRequest _pendingNativeFindingDisplayRequest;
        private int _contextVisibleRowsRefreshInProgress;
        private int _findingBackgroundUpsertInProgress;
        /// <summary>
        /// String-keyed maps: Dictionary.Add throws on a duplicate key, whereas assigning through
        /// the indexer overwrites the existing value.
        /// </summary>
        private readonly Dictionary<string, string> _oneClickFindingByOperationKey;
        private readonly Dictionary<string, TmLocateCacheEntry> _tmLocateCache;
        private readonly HashSet<string> _tmLocateCacheWarmupKeys;
        private readonly HashSet<string> _lastVisibleTuKeys;
        private bool _isSyncingFindingSelection;
        private int _findingToTmLocateRequestId;
        private string _lastAutoSyncLogToken;
        private bool _isApplyingUiFontSize;
        private bool _isApplyingCleanerUiLanguage;
        private bool _isRefreshingFindingFilters;
        private bool _findingCacheLoaded;
        private bool _findingListRefreshInProgress;
        private bool _findingCachePartial;
        private bool _selectAllFindingsAfterRefresh;
        private int _findingListVisibleLimit;
        private bool _isRefreshingLearningStore;
        private bool _learningStoreDirty;
        private int _deferredMutationInProgress;
        private bool _workspaceStateRegistered;
        private bool _taskCoordinatorEventsSubscribed;
        private bool _deferredStartupInitialized;
        private int _warmupStarted;
        private int _retentionCleanupStarted;
        private bool _inlineSettingsLoaded;
        private bool _learningStoreLoaded;
        private bool _guideTermConfigLoaded;
        private string _uiLanguagePreference;
        private string _effectiveUiLanguage;
        /// <summary>
        /// Pending review state, message and in-progress membership are three separate collections
        /// over the same kind of string key; HashSet.Add returns false and changes nothing for a
        /// key already present.
        /// </summary>
        private readonly Dictionary<string, TmCleanerPendingReviewState> _pendingReviewStates;
        private readonly Dictionary<string, string> _pendingReviewMessages;
        private readonly HashSet<string> _pendingReviewKeysInProgress;
        private readonly Dictionary<string, NativeTuSnapshot> _nativeTuSnapshotsByToken;
        /// <summary>
        /// Holds one DateTime per token string.
        /// </summary>
        private readonly Dictionary<string, DateTime> _writebackRevisionSuppressionByToken;
        private bool _isPendingLlmReviewInProgress;
        private bool _pendingLlmReviewTaskStarted;
        private bool _isLocalQaLlmReviewInProgress;
        private bool _localQaLlmReviewTaskStarted;
        private string _lastLocateRequestFindingKey;
        /// <summary>
        /// DateTime fields such as this one start as DateTime.MinValue until assigned, so a
        /// comparison with the current time sees a very large gap at first.
        /// </summary>
        private DateTime _lastLocateRequestAtUtc;
        private bool _isLocatingFinding;
        private string _diffSessionFindingKey;
        /// <summary>
        /// Null until assigned, like every reference field here that has no initializer.
        /// </summary>
        private List<DiffVisualToken> _diffVisualTokens;
        private bool _isRenderingFindingDiff;
        private bool _diffVisualTokensAreFastPreview;
        private bool _diffVisualTokensWereEdited;
        private int _findingDiffResolveRequestId;
        /// <summary>
        /// Three Font fields plus a cache key string; Font implements IDisposable, so each instance
        /// holds a GDI+ resource until it is disposed.
        /// </summary>
        private Font _diffFontRegular;
        private Font _diffFontStrikeout;
        private Font _diffFontUnderline;
        private string _diffFontCacheKey;
        private int _headerContentDesiredHeight;
        private bool _headerLayoutRefreshQueued;
        private TableLayoutPanel _rootLayout;
        /// <summary>
        /// These UTC timestamps also start at DateTime.MinValue, so the first difference against
        /// DateTime.UtcNow is very large.
        /// </summary>
        private DateTime _lastProgressUiUpdateUtc;
        private DateTime _lastLogUiAppendUtc;
        private DateTime _lastAutoCloseCheckUtc;
        /// <summary>
        /// A plain object instance of the kind passed to a lock statement; by name it pairs with
        /// the two open finding lists below, as _findingBackgroundUpsertSyncRoot pairs with the
        /// upsert buffer.
        /// </summary>
        private readonly object _findingCacheSyncRoot;
        private readonly List<TmCleanerFinding> _openFindingCache;
        private readonly List<TmCleanerFinding> _pendingOpenFindingCacheUpdates;
        private readonly object _findingBackgroundUpsertSyncRoot;
        private readonly List<TmCleanerFinding> _findingBackgroundUpsertBuffer;
        /// <summary>
        /// Sets of finding keys; HashSet.Contains runs in constant time on average, whatever the
        /// set size.
        /// </summary>
        private readonly HashSet<string> _manuallyResolvedFindingKeys;
        private readonly HashSet<string> _sessionHiddenFindingKeys;
        private readonly HashSet<string> _warmedTmPaths;
        /// <summary>
        /// Another dedicated sync object, paired by name with the deferred mutation queue; Queue
        /// keeps first-in, first-out order, and Dequeue on an empty Queue throws
        /// InvalidOperationException.
        /// </summary>
        private readonly object _deferredMutationSyncRoot;
        private readonly Queue<DeferredMutation> _deferredMutationQueue;
        private string _lastIgnoredFindingKey;
        /// <summary>
        /// A long that starts at 0 until a record id is stored.
        /// </summary>
        private long _lastIgnoredLearningRecordId;
        /// <summary>
        /// Preview, backup, lock and report id are separate fields that each start as null.
        /// </summary>
        private TmCleanerWritePreviewResult _activeWritePreview;
        private TmCleanerBackupResult _activeWriteBackup;
        private TmCleanerTmLockInfo _activeTmLock;
        private string _activeWriteReportId;
        /// <summary>
        /// Backup results keyed by TM path string, one entry per key.
        /// </summary>
        private readonly Dictionary<string, TmCleanerBackupResult> _fullWritebackBackupByTmPath;
    }
}
