/*
 * Lazily builds and caches the services the TM Cleaner view uses, postpones heavier startup work
 * until the control has a window handle, and sizes the review header, the finding filter row and
 * two split panes. Initialize applies the base font and checks two feature flags, then loads
 * inline settings and queues deferred startup. Deferred startup starts the refresh timer, writes
 * monitor log lines, puts placeholder rows in the three lists and starts two background tasks,
 * each gated by an Interlocked flag. One workspace state object serves as the pending, revision
 * and finding service and is registered once with the lifecycle coordinator. The layout methods
 * clamp computed sizes against minimums and the space available, and write a property only when
 * its value changes, so repeated resize events cost little.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.Core;
using Newtonsoft.Json.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using Action = System.Action;
namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {

        /// <summary>
        /// Creates one workspace state service and stores that same instance in _pendingService,
        /// _revisionService and _findingService, so all three interfaces work on shared state;
        /// later calls return the cached object. Registration with the lifecycle coordinator has
        /// its own flag, so a second creation after the field is cleared does not register again.
        /// </summary>
        private TmCleanerWorkspaceStateService EnsureWorkspaceStateService()
        {
            if (_workspaceStateService != null)
            {
                return _workspaceStateService;
            }

            _workspaceStateService = new TmCleanerWorkspaceStateService();
            _pendingService = _workspaceStateService;
            _revisionService = _workspaceStateService;
            _findingService = _workspaceStateService;
            if (!_workspaceStateRegistered)
            {
                TmCleanerLifecycleCoordinator.RegisterStateService(_workspaceStateService);
                _workspaceStateRegistered = true;
            }
            return _workspaceStateService;
        }
        /// <summary>
        /// These wrappers call EnsureWorkspaceStateService first so the interface field is assigned
        /// before it is returned; reading the field directly before the first call would give null.
        /// </summary>
        private ITmCleanerPendingService EnsurePendingService()
        {
            EnsureWorkspaceStateService();
            return _pendingService;
        }
        private ITmCleanerRevisionService EnsureRevisionService()
        {
            EnsureWorkspaceStateService();
            return _revisionService;
        }
        private ITmCleanerFindingService EnsureFindingService()
        {
            EnsureWorkspaceStateService();
            return _findingService;
        }
        /// <summary>
        /// Each of these Ensure methods builds its service on the first call and returns the cached
        /// instance after that.
        /// </summary>
        private ITmCleanerApiConfigService EnsureApiConfigService()
        {
            return _apiConfigService ?? (_apiConfigService = new TmCleanerApiConfigService());
        }
        private ITmCleanerFalsePositiveStore EnsureFalsePositiveStore()
        {
            return _falsePositiveStore ?? (_falsePositiveStore = new TmCleanerFalsePositiveSqliteStore());
        }
        /// <summary>
        /// The QA service shares the false-positive store and gets a delegate that reads the TM
        /// path each time it is invoked, so it sees the current _context rather than the path at
        /// construction time; a null context or path yields an empty string.
        /// </summary>
        private ITmCleanerLocalQaService EnsureLocalQaService()
        {
            return _localQaService ?? (_localQaService = new TmCleanerLocalQaService(
                new TmCleanerRuleEngine(),
                EnsureFalsePositiveStore(),
                () => _context == null ? string.Empty : _context.TmPath ?? string.Empty,
                "Generic"));
        }
        private ITmCleanerLegacyFindingImportService EnsureLegacyFindingImportService()
        {
            return _legacyFindingImportService ?? (_legacyFindingImportService = new TmCleanerLegacyFindingImportService());
        }
        private ITmCleanerTmWriteService EnsureTmWriteService()
        {
            return _tmWriteService ?? (_tmWriteService = new TmCleanerTmWriteService());
        }
        private TmCleanerExportService EnsureExportService()
        {
            return _exportService ?? (_exportService = new TmCleanerExportService());
        }
        private TmCleanerBackupService EnsureBackupService()
        {
            return _backupService ?? (_backupService = new TmCleanerBackupService());
        }
        private TmCleanerWritePreviewService EnsureWritePreviewService()
        {
            return _writePreviewService ?? (_writePreviewService = new TmCleanerWritePreviewService());
        }
        private TmCleanerWritebackReportService EnsureWritebackReportService()
        {
            return _writebackReportService ?? (_writebackReportService = new TmCleanerWritebackReportService());
        }
        private TmHealthReportService EnsureHealthReportService()
        {
            return _healthReportService ?? (_healthReportService = new TmHealthReportService());
        }
        private TmCleanerTmLockService EnsureTmLockService()
        {
            return _tmLockService ?? (_tmLockService = new TmCleanerTmLockService());
        }
        private TmCleanerGuideTermConfigStore EnsureGuideTermConfigStore()
        {
            return _guideTermConfigStore ?? (_guideTermConfigStore = new TmCleanerGuideTermConfigStore());
        }
        /// <summary>
        /// On first use the coordinator is built from the API config, local QA and TM write
        /// services; the LLM audit service is passed as a factory delegate to the lazy wrapper, so
        /// neither it nor its store argument is constructed here.
        /// </summary>
        private ITmCleanerTaskCoordinator EnsureTaskCoordinator()
        {
            if (_taskCoordinator == null)
            {
                _taskCoordinator = new TmCleanerTaskCoordinator(
                    new TmCleanerLazyLlmAuditService(() => new TmCleanerLlmAuditService(EnsureFalsePositiveStore())),
                    EnsureApiConfigService(),
                    EnsureLocalQaService(),
                    EnsureTmWriteService());
            }

            // Handlers are attached behind a flag so repeated calls do not subscribe them twice,
            // which would deliver each log, progress or finding event more than once.
            if (!_taskCoordinatorEventsSubscribed)
            {
                _taskCoordinator.LogReceived += TaskCoordinatorOnLogReceived;
                _taskCoordinator.ProgressChanged += TaskCoordinatorOnProgressChanged;
                _taskCoordinator.FindingReceived += TaskCoordinatorOnFindingReceived;
                _taskCoordinator.FindingsReceived += TaskCoordinatorOnFindingsReceived;
                _taskCoordinator.SaveCompleted += TaskCoordinatorOnSaveCompleted;
                _taskCoordinator.TaskStateChanged += TaskCoordinatorOnTaskStateChanged;
                _taskCoordinatorEventsSubscribed = true;
            }

            return _taskCoordinator;
        }
        /// <summary>
        /// Runs at most once per control because the flag is set before anything is queued. If the
        /// handle exists, the work is posted with BeginInvoke and runs after the current message;
        /// otherwise it waits for HandleCreated, since BeginInvoke needs a handle.
        /// </summary>
        private void QueueDeferredStartupInitialization()
        {
            if (_deferredStartupInitialized || IsDisposed)
            {
                return;
            }

            _deferredStartupInitialized = true;
            if (IsHandleCreated)
            {
                BeginInvoke((Action)RunDeferredStartupInitialization);
                return;
            }

            HandleCreated += DeferredStartupOnHandleCreated;
        }
        private void DeferredStartupOnHandleCreated(object sender, EventArgs e)
        {
            // Unsubscribes first so a recreated handle does not start the work a second time.
            HandleCreated -= DeferredStartupOnHandleCreated;
            if (!IsDisposed)
            {
                BeginInvoke((Action)RunDeferredStartupInitialization);
            }
        }
        /// <summary>
        /// Posted work can arrive after disposal, hence the check. Settings load before the timer
        /// starts, and each list shows one placeholder row until a context refresh fills it.
        /// </summary>
        private void RunDeferredStartupInitialization()
        {
            if (IsDisposed)
            {
                return;
            }

            LoadInlineSettingsOnce();
            // The interval is set before Start so the first tick uses the default period.
            _refreshTimer.Interval = DefaultRefreshIntervalMs;
            _refreshTimer.Start();
            AppendMonitorLog("TM 页面监控台已启动，等待任务。");
            AppendMonitorLog("TM Cleaner 存储目录：" + TmCleanerStoragePaths.ResolveRootDirectory() + "（可通过环境变量 IXDEVEL_TM_CLEANER_STORAGE_DIR 自定义）。");
            AppendMonitorLog("为避免拖慢 Studio，TM 上下文会低频刷新；定位按钮会先查当前页，再调用 Studio 原生文本筛选。");
            _pendingList.Items.Clear();
            _pendingList.Items.Add(L("等待 TM 上下文加载。", "Waiting for TM context."));
            _findingList.Items.Clear();
            _findingList.Items.Add(L("等待 TM 上下文加载。", "Waiting for TM context."));
            _revisionList.Items.Clear();
            _revisionList.Items.Add(L("等待 TM 上下文加载。", "Waiting for TM context."));
            // Both tasks run on the thread pool and have their own once-only gates, so calling
            // this again is harmless.
            QueueTmCleanerWarmup();
            QueueStorageRetentionCleanup();
        }
        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
        /// starts the warmup. The task builds throwaway instances and runs small queries (a 25-row
        /// first page of open findings, one learning-store record, a TM unit count), timing each
        /// step with LogPerfOperation and discarding the results.
        /// </summary>
        private void QueueTmCleanerWarmup()
        {
            if (Interlocked.Exchange(ref _warmupStarted, 1) != 0)
            {
                return;
            }

            Task.Run(() =>
            {
                Stopwatch warmupTotal = Stopwatch.StartNew();
                try
                {
                    Stopwatch step = Stopwatch.StartNew();
                    new TmCleanerApiConfigService().Load();
                    LogPerfOperation("Warmup.ApiConfig", step.ElapsedMilliseconds);

                    step = Stopwatch.StartNew();
                    // Uses a separate state service, not the control's shared one, and falls back
                    // to UnknownWorkspaceKey when no workspace key has been recorded yet.
                    TmCleanerWorkspaceStateService state = new TmCleanerWorkspaceStateService();
                    string workspaceKey = !string.IsNullOrWhiteSpace(_lastWorkspaceKey) ? _lastWorkspaceKey : UnknownWorkspaceKey;
                    state.UseWorkspace(workspaceKey, Environment.UserName ?? string.Empty);
                    LogPerfOperation("Warmup.WorkspaceState", step.ElapsedMilliseconds);

                    step = Stopwatch.StartNew();
                    state.ListFindingPage(0, 25, TmCleanerFindingStatus.Open, null);
                    LogPerfOperation("Warmup.FindingsPage", step.ElapsedMilliseconds);

                    step = Stopwatch.StartNew();
                    new TmCleanerFalsePositiveSqliteStore().ListRecords(1);
                    LogPerfOperation("Warmup.LearningStore", step.ElapsedMilliseconds);

                    // These objects are constructed and dropped; nothing is kept from them, so
                    // only their construction cost falls on this background thread.
                    new TmCleanerBackupService();
                    new TmCleanerWritePreviewService();
                    new TmCleanerWritebackReportService();
                    new TmCleanerTmWriteService();
                    new TmCleanerTmLockService();

                    // _context is read from the background thread; a blank path or a file that
                    // does not exist skips the count step.
                    string tmPath = _context == null ? string.Empty : _context.TmPath ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(tmPath) && File.Exists(tmPath.Trim()))
                    {
                        step = Stopwatch.StartNew();
                        int count;
                        TmCleanerFileBasedTmDuplicateLookup.TryCountTranslationUnitsFromTuId(tmPath.Trim(), 0, out count);
                        LogPerfOperation("Warmup.TmSqliteCount", step.ElapsedMilliseconds);
                    }
                }
                catch (Exception ex)
                {
                    // A failure ends the remaining steps and is only logged; the finally block
                    // still logs the total elapsed time.
                    LocalLogger.AppendDebugLog("[TmCleanerPerf] Warmup failed: " + ex.Message);
                }
                finally
                {
                    warmupTotal.Stop();
                    LocalLogger.AppendDebugLog("[TmCleanerPerf] Warmup finished in " + warmupTotal.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
                }
            });
        }
        /// <summary>
        /// Uses the same once-only Interlocked gate as the warmup; cleanup runs on a background
        /// thread, and errors are written to the debug log rather than shown to the user.
        /// </summary>
        private void QueueStorageRetentionCleanup()
        {
            if (Interlocked.Exchange(ref _retentionCleanupStarted, 1) != 0)
            {
                return;
            }

            Task.Run(() =>
            {
                Stopwatch step = Stopwatch.StartNew();
                try
                {
                    TmCleanerBackupService.CleanupStorageRetention();
                }
                catch (Exception ex)
                {
                    LocalLogger.AppendDebugLog("[TmCleanerPerf] Storage retention cleanup failed: " + ex.Message);
                }
                finally
                {
                    step.Stop();
                    LocalLogger.AppendDebugLog("[TmCleanerPerf] Storage retention cleanup finished in " + step.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
                }
            });
        }
        /// <summary>
        /// Warms each distinct TM file once per control. Path.GetFullPath normalizes the path so
        /// relative and absolute forms of the same file share one key; if it throws, for example on
        /// invalid characters, the trimmed path is used as the key.
        /// </summary>
        private void QueueTmPathWarmup(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath) || !File.Exists(tmPath.Trim()))
            {
                return;
            }

            string normalized;
            try
            {
                normalized = Path.GetFullPath(tmPath.Trim());
            }
            catch
            {
                normalized = tmPath.Trim();
            }

            // HashSet.Add returns false for a path already present; the lock makes the check and
            // the add one step for concurrent callers.
            lock (_warmedTmPaths)
            {
                if (!_warmedTmPaths.Add(normalized))
                {
                    return;
                }
            }

            Task.Run(() =>
            {
                Stopwatch step = Stopwatch.StartNew();
                try
                {
                    // The count itself is not used; only the elapsed time is logged.
                    int unusedCount;
                    TmCleanerFileBasedTmDuplicateLookup.TryCountTranslationUnitsFromTuId(normalized, 0, out unusedCount);
                }
                catch (Exception ex)
                {
                    LocalLogger.AppendDebugLog("[TmCleanerPerf] TM path warmup failed: " + ex.Message);
                }
                finally
                {
                    step.Stop();
                    LogPerfOperation("Warmup.ActiveTmSqliteCount", step.ElapsedMilliseconds);
                }
            });
        }
        /// <summary>
        /// Tabs are matched by their visible caption in either language, ignoring case; a tab with
        /// any other caption does nothing. The learning store reloads if it was never loaded or is
        /// marked dirty. The style/terms list loads while _guideTermConfigLoaded is false, and this
        /// method does not set that flag.
        /// </summary>
        private void LoadSelectedTabOnDemand(TabControl tabs)
        {
            if (tabs == null || tabs.SelectedTab == null || IsDisposed)
            {
                return;
            }

            string text = tabs.SelectedTab.Text ?? string.Empty;
            if (string.Equals(text, "学习库", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Learning Store", StringComparison.OrdinalIgnoreCase))
            {
                if (!_learningStoreLoaded || _learningStoreDirty)
                {
                    RefreshLearningStoreList();
                    _learningStoreDirty = false;
                }
                return;
            }

            if (string.Equals(text, "风格/术语", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Style/Terms", StringComparison.OrdinalIgnoreCase))
            {
                if (!_guideTermConfigLoaded)
                {
                    RefreshGuideTermConfigList();
                }
                return;
            }

            if (string.Equals(text, "设置", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Settings", StringComparison.OrdinalIgnoreCase))
            {
                LoadInlineSettingsOnce();
            }
        }
        /// <summary>
        /// The flag is set only after LoadInlineSettings returns, so if it throws, the next call
        /// tries again.
        /// </summary>
        private void LoadInlineSettingsOnce()
        {
            if (_inlineSettingsLoaded)
            {
                return;
            }

            LoadInlineSettings();
            _inlineSettingsLoaded = true;
        }
        /// <summary>
        /// Row 0, the review header, gets an absolute height and row 1 gets the remaining space at
        /// 100 percent, after subtracting the height of the control in row 2. The header starts at
        /// half the available height, clamped between the min and max. It then grows to fit the
        /// editor content plus the fixed rows, is capped at a fraction of the available height, and
        /// shrinks so the main area keeps its compact minimum.
        /// </summary>
        private void ApplyRootReviewLayout(TableLayoutPanel root)
        {
            if (root == null || root.IsDisposed || root.RowStyles.Count < 2)
            {
                return;
            }

            int totalHeight = root.ClientSize.Height;
            if (totalHeight <= 0)
            {
                return;
            }

            // GetControlFromPosition returns null when row 2 holds no control, and then nothing is
            // subtracted; availableHeight never drops below 1, so the later math stays positive.
            int toolbarHeight = root.GetControlFromPosition(0, 2) == null ? 0 : Math.Max(0, root.GetControlFromPosition(0, 2).Height);
            int availableHeight = Math.Max(1, totalHeight - toolbarHeight);

            int desired = Math.Min(ReviewHeaderMaxHeight, Math.Max(ReviewHeaderMinHeight, availableHeight / 2));
            int fixedMinimum = _headerContentDesiredHeight + ReviewHeaderFixedRowsHeight;
            if (fixedMinimum > desired)
            {
                desired = fixedMinimum;
            }

            int maxByUsableFraction = (int)Math.Floor(availableHeight * ReviewHeaderMaxUsableFraction);
            if (desired > maxByUsableFraction)
            {
                desired = maxByUsableFraction;
            }

            if (availableHeight - desired < ReviewHeaderCompactMainMinHeight)
            {
                // When the compact minimum cannot be kept, the header falls back to its own
                // minimum, which can leave the main area below its compact minimum.
                desired = Math.Max(ReviewHeaderMinHeight, availableHeight - ReviewHeaderCompactMainMinHeight);
            }

            // Final clamp: the header is never taller than the available height, and when that
            // height is under the header minimum, the lower limit drops to it so the row still
            // fits.
            int smallHeaderLimit = Math.Min(ReviewHeaderMinHeight, availableHeight);
            desired = Math.Min(availableHeight, Math.Max(smallHeaderLimit, Math.Min(ReviewHeaderMaxHeight, desired)));

            // Suspend and resume batch the four style changes into one layout pass; the finally
            // block resumes layout even if a change throws.
            root.SuspendLayout();
            try
            {
                root.RowStyles[0].SizeType = SizeType.Absolute;
                root.RowStyles[0].Height = desired;
                root.RowStyles[1].SizeType = SizeType.Percent;
                root.RowStyles[1].Height = 100f;
            }
            finally
            {
                root.ResumeLayout();
            }
        }
        /// <summary>
        /// Height changes are coalesced. Nothing happens if the computed height is unchanged, and
        /// while a refresh is queued, further events are dropped. The flag is cleared inside the
        /// posted callback before layout runs. It is also cleared when BeginInvoke throws, which
        /// happens when there is no handle or the owning thread is gone, so later events can queue
        /// again.
        /// </summary>
        private void SegmentEditorContentHeightChanged(object sender, EventArgs e)
        {
            if (IsDisposed || _rootLayout == null || _rootLayout.IsDisposed)
            {
                return;
            }

            if (!RefreshHeaderContentDesiredHeight())
            {
                return;
            }

            if (_headerLayoutRefreshQueued)
            {
                return;
            }

            _headerLayoutRefreshQueued = true;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    _headerLayoutRefreshQueued = false;
                    ApplyRootReviewLayout(_rootLayout);
                }));
            }
            catch (System.ComponentModel.InvalidAsynchronousStateException)
            {
                _headerLayoutRefreshQueued = false;
            }
            catch (InvalidOperationException)
            {
                _headerLayoutRefreshQueued = false;
            }
        }
        /// <summary>
        /// Takes the taller of the two editors' preferred content heights, capped at
        /// SegmentEditorPreferredHeightCap and never below 0; a null editor counts as 0. Returns
        /// true only when the stored height changed, so the caller can skip redundant layout.
        /// </summary>
        private bool RefreshHeaderContentDesiredHeight()
        {
            int sourceHeight = _sourceTextBox == null ? 0 : _sourceTextBox.GetPreferredContentHeight();
            int targetHeight = _targetTextBox == null ? 0 : _targetTextBox.GetPreferredContentHeight();
            int desired = Math.Max(sourceHeight, targetHeight);
            desired = Math.Max(0, Math.Min(SegmentEditorPreferredHeightCap, desired));
            if (desired == _headerContentDesiredHeight)
            {
                return false;
            }

            _headerContentDesiredHeight = desired;
            return true;
        }
        /// <summary>
        /// Fills its cell without auto-sizing, so the table cell sets the label's size and the text
        /// is centred vertically within it.
        /// </summary>
        private Label CreateInlinePanelLabel(string zh, string en)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = L(zh, en),
                Font = TmCleanerUiTheme.BoldFont(9f),
                ForeColor = TmCleanerUiTheme.Text,
                BackColor = TmCleanerUiTheme.SurfaceRaised,
                Padding = new Padding(8, 0, 8, 0),
                Margin = new Padding(0, 2, 6, 3)
            };
        }
        /// <summary>
        /// Auto-sized caption; null text becomes an empty string before translation.
        /// </summary>
        private Label CreateFilterLabel(string text)
        {
            return new Label
            {
                Text = TranslateRuntimeText(text ?? string.Empty),
                AutoSize = true,
                Font = TmCleanerUiTheme.CaptionFont(),
                ForeColor = TmCleanerUiTheme.SubtleText,
                Margin = new Padding(6, 5, 3, 0)
            };
        }
        /// <summary>
        /// Puts a caption and an optional combo box in a non-wrapping flow panel, so the pair stays
        /// on one line and moves as one unit when the outer filter row wraps. The combo's margin is
        /// zeroed so spacing comes from the field's own margin.
        /// </summary>
        private Control CreateFilterField(string text, ComboBox comboBox)
        {
            FlowLayoutPanel field = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 8, 2),
                Padding = new Padding(0),
                BackColor = TmCleanerUiTheme.SurfaceRaised
            };
            field.Controls.Add(CreateFilterLabel(text));
            if (comboBox != null)
            {
                comboBox.Margin = new Padding(0, 0, 0, 0);
                field.Controls.Add(comboBox);
            }

            return field;
        }
        /// <summary>
        /// The usable width leaves out a vertical scrollbar and has a floor of 180. Below 960 the
        /// combos shrink in proportion, down to a scale of 0.72. For example, width 720 gives scale
        /// 0.75, so the issue filter becomes round(260×0.75)=195, which is inside its 174–260
        /// range. The row height is then recomputed for the new widths.
        /// </summary>
        private void ResizeFindingFilterControls(FlowLayoutPanel panel, TableLayoutPanel hostLayout)
        {
            if (panel == null || panel.IsDisposed)
            {
                return;
            }

            int safeWidth = Math.Max(180, panel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            double scale = safeWidth < 960 ? Math.Max(0.72, Math.Min(1.0, safeWidth / 960.0)) : 1.0;

            SetComboBoxWidth(_findingCategoryFilter, 104, 158, 190, scale);
            SetComboBoxWidth(_findingOriginFilter, 102, 142, 190, scale);
            SetComboBoxWidth(_findingIssueFilter, 174, 260, 380, scale);
            SetComboBoxWidth(_findingSeverityFilter, 104, 132, 150, scale);
            SetComboBoxWidth(_findingReviewFilter, 148, 188, 270, scale);
            SetComboBoxWidth(_findingSortBox, 96, 122, 150, scale);
            ResizeFindingFilterRow(panel, hostLayout, safeWidth);
        }
        /// <summary>
        /// Mimics the flow panel's wrapping to find the height row 1 of the host needs. Each
        /// visible child's width (larger of current and preferred, plus margins and 4 pixels of
        /// slack) is added to the line. When a child would overflow the line, a new line starts and
        /// the previous line's tallest child is added to the total. A child wider than the whole
        /// line still sits alone on one line, because a break happens only when the line already
        /// has content.
        /// </summary>
        private static void ResizeFindingFilterRow(FlowLayoutPanel panel, TableLayoutPanel hostLayout, int availableWidth)
        {
            if (panel == null || hostLayout == null || hostLayout.RowStyles.Count < 2)
            {
                return;
            }

            int usableWidth = Math.Max(180, availableWidth - panel.Padding.Horizontal);
            int currentLineWidth = 0;
            int currentLineHeight = 0;
            int requiredHeight = panel.Padding.Vertical;
            foreach (Control child in panel.Controls)
            {
                if (child == null || !child.Visible)
                {
                    continue;
                }

                Size preferred = child.GetPreferredSize(new Size(Math.Max(1, usableWidth), 0));
                int childWidth = Math.Max(child.Width, preferred.Width) + child.Margin.Horizontal + 4;
                int childHeight = Math.Max(child.Height, preferred.Height) + child.Margin.Vertical;
                if (currentLineWidth > 0 && currentLineWidth + childWidth > usableWidth)
                {
                    requiredHeight += Math.Max(1, currentLineHeight);
                    currentLineWidth = 0;
                    currentLineHeight = 0;
                }

                currentLineWidth += childWidth;
                currentLineHeight = Math.Max(currentLineHeight, childHeight);
            }

            if (currentLineWidth > 0)
            {
                requiredHeight += Math.Max(1, currentLineHeight);
            }

            // Adds 8 pixels and clamps between the filter min and max heights; the row style is
            // written and layout forced only when the type or height changes, so resizes that give
            // the same result cause no extra layout.
            int desiredHeight = Math.Max(FindingFilterMinHeight, Math.Min(FindingFilterMaxHeight, requiredHeight + 8));
            RowStyle row = hostLayout.RowStyles[1];
            if (row.SizeType != SizeType.Absolute || Math.Abs(row.Height - desiredHeight) > 0.1f)
            {
                row.SizeType = SizeType.Absolute;
                row.Height = desiredHeight;
                hostLayout.PerformLayout();
            }
        }
        /// <summary>
        /// Width is maxWidth times scale, clamped to [minWidth, maxWidth], and the drop-down is
        /// never narrower than the box. Example: the sort box at scale 0.72 gives
        /// round(122×0.72)=88, which is below 96, so 96 is used and the popup is max(96,150)=150.
        /// Each property is assigned only when it differs.
        /// </summary>
        private static void SetComboBoxWidth(ComboBox comboBox, int minWidth, int maxWidth, int dropDownWidth, double scale)
        {
            if (comboBox == null)
            {
                return;
            }

            int width = Math.Max(minWidth, Math.Min(maxWidth, (int)Math.Round(maxWidth * scale, MidpointRounding.AwayFromZero)));
            if (comboBox.Width != width)
            {
                comboBox.Width = width;
            }

            int popupWidth = Math.Max(width, dropDownWidth);
            if (comboBox.DropDownWidth != popupWidth)
            {
                comboBox.DropDownWidth = popupWidth;
            }
        }
        /// <summary>
        /// Aims to give the left pane 78 percent. The left minimum is a third of the width clamped
        /// to 25..260, and the right minimum a fifth clamped to 25..160. Example: with 1000
        /// available, the minimums are 260 and 160, and the split is min(840, 780)=780.
        /// </summary>
        private static void ApplyReviewSplitLayout(SplitContainer split)
        {
            if (split == null || split.IsDisposed || !split.IsHandleCreated)
            {
                return;
            }

            int available = split.ClientSize.Width - split.SplitterWidth;
            if (available < 80)
            {
                return;
            }

            int leftMin = Math.Max(25, Math.Min(260, available / 3));
            int rightMin = Math.Max(25, Math.Min(160, available / 5));
            // If the minimums do not fit, they are recomputed, and if they still do not fit, both
            // become 25. SplitContainer throws when its minimum sizes or SplitterDistance conflict
            // with its width, hence the range check before the distance is set.
            if (leftMin + rightMin >= available)
            {
                leftMin = Math.Max(25, available / 3);
                rightMin = Math.Max(25, available - leftMin - 1);
            }
            if (leftMin + rightMin >= available)
            {
                leftMin = 25;
                rightMin = 25;
            }

            int safeLeftMin = leftMin;
            int maxByRight = Math.Max(safeLeftMin, available - rightMin);
            int desired = Math.Max(safeLeftMin, Math.Min(maxByRight, (int)(available * 0.78)));
            try
            {
                split.Panel1MinSize = leftMin;
                split.Panel2MinSize = rightMin;
                if (desired >= split.Panel1MinSize &&
                    desired <= split.ClientSize.Width - split.SplitterWidth - split.Panel2MinSize)
                {
                    SetSplitterDistanceIfChanged(split, desired);
                }
            }
            catch (Exception ex)
            {
                // Only the two exceptions SplitContainer raises for conflicting sizes are handled;
                // others propagate. The recovery resets both minimums to 25 and tries an even
                // split, and any error during recovery is ignored.
                if (!(ex is InvalidOperationException || ex is ArgumentOutOfRangeException))
                {
                    throw;
                }

                try
                {
                    split.Panel1MinSize = 25;
                    split.Panel2MinSize = 25;
                    int emergencyMax = split.ClientSize.Width - split.SplitterWidth - split.Panel2MinSize;
                    int emergencyDesired = Math.Max(split.Panel1MinSize, Math.Min(emergencyMax, available / 2));
                    if (emergencyDesired >= split.Panel1MinSize && emergencyDesired <= emergencyMax)
                    {
                        SetSplitterDistanceIfChanged(split, emergencyDesired);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Same scheme for the finding detail split with higher floors. The issue pane takes a
        /// third clamped to 140..260, the other pane a quarter clamped to 90..180, and the target
        /// is 66 percent. Example: with 600 available, the minimums are 200 and 150 and the split
        /// is min(450, 396)=396. After an exception there is no fallback, so the previous layout
        /// stays.
        /// </summary>
        private static void ApplyFindingDetailSplitLayout(SplitContainer split)
        {
            if (split == null || split.IsDisposed || !split.IsHandleCreated)
            {
                return;
            }

            int available = split.ClientSize.Width - split.SplitterWidth;
            if (available < 80)
            {
                return;
            }

            int issueMin = Math.Max(140, Math.Min(260, available / 3));
            int sourceMin = Math.Max(90, Math.Min(180, available / 4));
            // Example: with 200 available, 140+90 exceeds it, so the issue pane gets
            // max(60,100)=100 and the other pane 200−100−1=99, which leaves room for both.
            if (issueMin + sourceMin >= available)
            {
                issueMin = Math.Max(60, available / 2);
                sourceMin = Math.Max(25, available - issueMin - 1);
            }

            int safeIssueMin = issueMin;
            int maxByTgt = Math.Max(safeIssueMin, available - sourceMin);
            int desired = Math.Max(safeIssueMin, Math.Min(maxByTgt, (int)(available * 0.66)));
            try
            {
                split.Panel1MinSize = issueMin;
                split.Panel2MinSize = sourceMin;
                if (desired >= split.Panel1MinSize &&
                    desired <= split.ClientSize.Width - split.SplitterWidth - split.Panel2MinSize)
                {
                    SetSplitterDistanceIfChanged(split, desired);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is InvalidOperationException || ex is ArgumentOutOfRangeException))
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Differences under 8 pixels are ignored, so small width changes do not move the splitter.
        /// </summary>
        private static void SetSplitterDistanceIfChanged(SplitContainer split, int distance)
        {
            if (split == null || Math.Abs(split.SplitterDistance - distance) < 8)
            {
                return;
            }

            split.SplitterDistance = distance;
        }
        /// <summary>
        /// Uses the base font if given, else the finding list's font, else the control's font. It
        /// derives a regular font 2.25 points smaller with a floor of 7.25, so 9pt gives 7.25 and
        /// 10pt gives 7.75. The cached font is reused when size and family match; otherwise the old
        /// one is disposed before the new one is created, so a font returned earlier must not be
        /// used after a call that replaces it.
        /// </summary>
        private Font EnsureFindingMetaFont(Font baseFont)
        {
            Font source = baseFont ?? (_findingList == null ? Font : _findingList.Font) ?? Font;
            float targetSize = Math.Max(7.25f, source.Size - 2.25f);
            if (_findingMetaFont != null &&
                Math.Abs(_findingMetaFont.Size - targetSize) < 0.01f &&
                string.Equals(_findingMetaFont.FontFamily.Name, source.FontFamily.Name, StringComparison.Ordinal))
            {
                return _findingMetaFont;
            }

            if (_findingMetaFont != null)
            {
                _findingMetaFont.Dispose();
            }

            _findingMetaFont = new Font(source.FontFamily, targetSize, FontStyle.Regular);
            return _findingMetaFont;
        }

        /// <summary>
        /// Applies the 10-point font, then, if either feature flag is off, switches to the disabled
        /// UI and stops. Otherwise settings load here, which makes the call in deferred startup a
        /// no-op, and the rest of startup is queued.
        /// </summary>
        public void Initialize()
        {
            ApplyUiFontSize(10f, false);
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                ApplyDisabledModeUi();
                return;
            }

            LoadInlineSettingsOnce();
            SetInteractiveEnabled(true);
            SetStatusText("TM Cleaner 已打开；状态、问题和保存清单正在后台加载。");
            QueueDeferredStartupInitialization();
            QueueClipboardSelfTestIfRequested();
        }
        /// <summary>
        /// The self-test runs only when the environment variable is 1, true or yes in any letter
        /// case; it is posted with BeginInvoke, which throws if the control has no handle yet.
        /// </summary>
        private void QueueClipboardSelfTestIfRequested()
        {
            string value = Environment.GetEnvironmentVariable("IXDEVEL_TM_CLEANER_CLIPBOARD_SELFTEST");
            if (!string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            BeginInvoke((Action)RunClipboardSelfTest);
        }
    }
}
