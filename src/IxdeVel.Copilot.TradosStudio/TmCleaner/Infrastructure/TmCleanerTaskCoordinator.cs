/*
 * Runs TM-cleaning work in the background: LLM audits and local rule QA over a chosen set of
 * translation units or over a whole file-based translation memory, plus write-back of pending
 * changes. Audit tasks share one queue guarded by _syncRoot, so only one runs at a time; RunTask
 * starts each on the thread pool and, when it ends, dequeues the next. A scope task that arrives
 * during a whole-TM run is put first and cancels that run, which saves its checkpoint and is
 * re-queued to resume from it. Saves skip the queue and are serialized by their own semaphore.
 * Results reach callers only through the events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Public enqueue, pause and resume methods throw ObjectDisposedException after Dispose;
    /// CancelCurrentTask does not check, so it can still be called then. Every event is raised
    /// synchronously on the thread that produced the result, which for task work is a thread-pool
    /// thread, never while _syncRoot is held.
    /// </summary>
    public sealed class TmCleanerTaskCoordinator : ITmCleanerTaskCoordinator, IDisposable
    {
        /// <summary>
        /// Page size for the TM iterator. It also caps the Full TM batch size, and a page shorter
        /// than this is taken as the last page of a scan.
        /// </summary>
        private const int DefaultPageSize = 100;
        /// <summary>
        /// Number of concurrent LLM requests ExecuteAuditItemsAsync uses when the caller passes no
        /// positive override.
        /// </summary>
        private const int DefaultAuditConcurrency = 4;

        /// <summary>
        /// Matches a token after the word Bearer and whitespace; SanitizeForLog keeps the prefix
        /// captured in group 1 and replaces the token with asterisks.
        /// </summary>
        private static readonly Regex BearerTokenRegex = new Regex(
            "(?i)(Bearer\\s+)[A-Za-z0-9._\\-]+",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches api-key, api_key or apikey, then ':' or '=', then a value running up to
        /// whitespace, comma or semicolon; the label is kept and the value masked.
        /// </summary>
        private static readonly Regex ApiKeyPairRegex = new Regex(
            "(?i)(api[_-]?key\\s*[:=]\\s*)([^\\s,;]+)",
            RegexOptions.Compiled);

        private readonly ITmCleanerLlmAuditService _llmAuditService;
        private readonly ITmCleanerApiConfigService _apiConfigService;
        private readonly ITmCleanerLocalQaService _localQaService;
        private readonly ITmCleanerTmWriteService _tmWriteService;
        /// <summary>
        /// Serializes saves with each other only. Audits never take it, so a write-back can run
        /// while an audit is in progress.
        /// </summary>
        private readonly SemaphoreSlim _saveSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the queue, _isRunning, _isAuditPaused and every _active* field; each reader and
        /// writer of that state takes it.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly Queue<QueuedTask> _queue = new Queue<QueuedTask>();
        /// <summary>
        /// Set means audit work may proceed. PauseAudit resets it so WaitIfAuditPaused blocks LLM
        /// work at its next check; it is set again by ResumeAudit, at the end of any LLM task and
        /// by Dispose. It starts set.
        /// </summary>
        private readonly ManualResetEventSlim _auditPauseGate = new ManualResetEventSlim(true);
        /// <summary>
        /// Token source of the task now running; RunTask creates a new one per task and its finally
        /// block disposes and clears it.
        /// </summary>
        private CancellationTokenSource _activeCancellation;
        private bool _isRunning;
        private bool _isAuditPaused;
        private string _activeTaskName = string.Empty;
        private TmCleanerTaskKind _activeTaskKind = TmCleanerTaskKind.Unknown;
        /// <summary>
        /// Work and resume delegates of the running task, kept so EnqueueInternal can re-queue a
        /// Full TM run it interrupts. When resume work is present it restarts from the checkpoint
        /// instead of the original start mode.
        /// </summary>
        private Func<CancellationToken, Task> _activeTaskWork;
        private Func<CancellationToken, Task> _activeTaskResumeWork;
        private bool _activeTaskIsFullTm;
        /// <summary>
        /// True once a resume entry for the running Full TM task is already queued, so later
        /// interrupting tasks do not add a second one.
        /// </summary>
        private bool _activeTaskResumeQueued;
        /// <summary>
        /// Gives each LLM request a number for its log lines; it is never reset, so numbers keep
        /// rising across tasks.
        /// </summary>
        private int _requestCounter;
        /// <summary>
        /// Counts '#'-containing messages during a Full TM task so only every 50th is shown;
        /// RunTask resets it when each task starts.
        /// </summary>
        private int _fullTmVerboseLogCounter;
        /// <summary>
        /// UTC ticks of the last log that passed the filters, written and read with Interlocked;
        /// the heartbeat uses it to detect silence.
        /// </summary>
        private long _lastVisibleLogUtcTicks;
        private bool _disposed;

        /// <summary>
        /// Any null dependency is replaced by its default implementation, so the coordinator can be
        /// built with all arguments null.
        /// </summary>
        public TmCleanerTaskCoordinator(
            ITmCleanerLlmAuditService llmAuditService,
            ITmCleanerApiConfigService apiConfigService,
            ITmCleanerLocalQaService localQaService,
            ITmCleanerTmWriteService tmWriteService)
        {
            _llmAuditService = llmAuditService ?? new TmCleanerLlmAuditService();
            _apiConfigService = apiConfigService ?? new TmCleanerApiConfigService();
            _localQaService = localQaService ?? new TmCleanerLocalQaService();
            _tmWriteService = tmWriteService ?? new TmCleanerTmWriteService();
        }

        /// <summary>
        /// Handlers run synchronously on the worker thread, so a slow handler delays the audit or
        /// save that raised the event.
        /// </summary>
        public event EventHandler<TmCleanerLogEventArgs> LogReceived;
        public event EventHandler<TmCleanerProgressEventArgs> ProgressChanged;
        public event EventHandler<TmCleanerFindingEventArgs> FindingReceived;
        public event EventHandler<TmCleanerFindingsEventArgs> FindingsReceived;
        public event EventHandler<TmCleanerSaveCompletedEventArgs> SaveCompleted;
        public event EventHandler<TmCleanerTaskStateEventArgs> TaskStateChanged;

        /// <summary>
        /// Stays true from the first start until the queue drains, including the moment one task
        /// hands over to the next.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (_syncRoot)
                {
                    return _isRunning;
                }
            }
        }

        /// <summary>
        /// True only between an accepted PauseAudit and the next ResumeAudit, the end of the paused
        /// LLM task, or Dispose.
        /// </summary>
        public bool IsAuditPaused
        {
            get
            {
                lock (_syncRoot)
                {
                    return _isAuditPaused;
                }
            }
        }

        /// <summary>
        /// Null entries are dropped and the list itself is copied, so later changes to the caller's
        /// list do not reach the queued task. A scope audit is allowed to interrupt a running Full
        /// TM task and goes ahead of it in the queue.
        /// </summary>
        public void EnqueueScopeAudit(IReadOnlyList<TmCleanerAuditItem> items, string scopeName, string tmPath = null)
        {
            ThrowIfDisposed();
            var safeItems = items == null
                ? new List<TmCleanerAuditItem>()
                : items.Where(x => x != null).ToList();
            var safeScopeName = string.IsNullOrWhiteSpace(scopeName) ? "当前选中/当前页" : scopeName.Trim();
            var safeTmPath = tmPath?.Trim() ?? string.Empty;
            EnqueueInternal(
                "LLM审校：" + safeScopeName,
                TmCleanerTaskKind.LlmAudit,
                token => ExecuteScopeAuditAsync(safeItems, safeScopeName, safeTmPath, token),
                isFullTm: false,
                canInterruptFullTm: true);
        }

        /// <summary>
        /// A negative start ID or limit is clamped to 0, meaning no start ID and no limit. The
        /// resume delegate keeps the path and limit but forces Checkpoint mode with no start ID, so
        /// a run resumed after an interruption continues from the saved checkpoint and gets a fresh
        /// per-run allowance, because the audited count starts at 0 in every run.
        /// </summary>
        public void EnqueueFullTmAudit(
            string tmPath,
            TmCleanerFullTmStartMode startMode = TmCleanerFullTmStartMode.Auto,
            int startTuId = 0,
            int maxTuCount = 0)
        {
            ThrowIfDisposed();
            var safeTmPath = tmPath?.Trim() ?? string.Empty;
            var safeStartTuId = Math.Max(0, startTuId);
            var safeMaxTuCount = Math.Max(0, maxTuCount);
            EnqueueInternal(
                "LLM审校：Full TM",
                TmCleanerTaskKind.LlmAudit,
                token => ExecuteFullTmAuditAsync(safeTmPath, startMode, safeStartTuId, safeMaxTuCount, token),
                isFullTm: true,
                canInterruptFullTm: false,
                resumeWork: token => ExecuteFullTmAuditAsync(
                    safeTmPath,
                    TmCleanerFullTmStartMode.Checkpoint,
                    0,
                    safeMaxTuCount,
                    token));
        }

        /// <summary>
        /// Same filtering and defaults as scope audits. Local QA may also interrupt a running Full
        /// TM task, but PauseAudit never affects it, because pausing is accepted only for LLM
        /// tasks.
        /// </summary>
        public void EnqueueLocalQaAudit(IReadOnlyList<TmCleanerAuditItem> items, string scopeName)
        {
            ThrowIfDisposed();
            var safeItems = items == null
                ? new List<TmCleanerAuditItem>()
                : items.Where(x => x != null).ToList();
            var safeScopeName = string.IsNullOrWhiteSpace(scopeName) ? "当前选中/当前页" : scopeName.Trim();
            EnqueueInternal(
                "本地规则QA：" + safeScopeName,
                TmCleanerTaskKind.LocalQa,
                token => ExecuteLocalQaAuditAsync(safeItems, safeScopeName, token),
                isFullTm: false,
                canInterruptFullTm: true);
        }

        /// <summary>
        /// Mirrors EnqueueFullTmAudit for local QA: the resume delegate likewise switches to
        /// Checkpoint mode with no start ID and the same per-run limit.
        /// </summary>
        public void EnqueueFullTmLocalQaAudit(
            string tmPath,
            TmCleanerFullTmStartMode startMode = TmCleanerFullTmStartMode.Auto,
            int startTuId = 0,
            int maxTuCount = 0)
        {
            ThrowIfDisposed();
            var safeTmPath = tmPath?.Trim() ?? string.Empty;
            var safeStartTuId = Math.Max(0, startTuId);
            var safeMaxTuCount = Math.Max(0, maxTuCount);
            EnqueueInternal(
                "本地规则QA：Full TM",
                TmCleanerTaskKind.LocalQa,
                token => ExecuteFullTmLocalQaAuditAsync(safeTmPath, startMode, safeStartTuId, safeMaxTuCount, token),
                isFullTm: true,
                canInterruptFullTm: false,
                resumeWork: token => ExecuteFullTmLocalQaAuditAsync(
                    safeTmPath,
                    TmCleanerFullTmStartMode.Checkpoint,
                    0,
                    safeMaxTuCount,
                    token));
        }

        /// <summary>
        /// Does not go through the task queue. Each change is copied into a new object with string
        /// nulls replaced by empty strings, and the save starts at once on the thread pool, waiting
        /// only for earlier saves to finish.
        /// </summary>
        public void EnqueueSave(string tmPath, IReadOnlyList<TmCleanerPendingChange> operations, string changedBy)
        {
            ThrowIfDisposed();
            var safeTmPath = tmPath?.Trim() ?? string.Empty;
            var safeOperations = operations == null
                ? new List<TmCleanerPendingChange>()
                : operations.Where(x => x != null).Select(ClonePending).ToList();
            var safeChangedBy = changedBy ?? string.Empty;
            RunSaveTask(safeTmPath, safeOperations, safeChangedBy);
        }

        /// <summary>
        /// A pause is accepted only while an LLM audit is running and not already paused; otherwise
        /// it just logs. The gate is reset after the lock is released. Requests already sent carry
        /// on; each worker stops at its next WaitIfAuditPaused call.
        /// </summary>
        public void PauseAudit()
        {
            ThrowIfDisposed();
            var shouldPause = false;
            lock (_syncRoot)
            {
                shouldPause = _isRunning && _activeTaskKind == TmCleanerTaskKind.LlmAudit && !_isAuditPaused;
                if (shouldPause)
                {
                    _isAuditPaused = true;
                }
            }

            if (!shouldPause)
            {
                EmitLog("暂停LLM检查已忽略：当前没有正在运行的LLM检查。");
                return;
            }

            _auditPauseGate.Reset();
            EmitLog("LLM检查已暂停；人工处理和写回可继续。");
            EmitCurrentTaskState();
        }

        /// <summary>
        /// The gate is set even when nothing was paused, so workers can never stay blocked by it;
        /// only the log text and the state event depend on whether a pause was active.
        /// </summary>
        public void ResumeAudit()
        {
            ThrowIfDisposed();
            var wasPaused = false;
            lock (_syncRoot)
            {
                wasPaused = _isAuditPaused;
                _isAuditPaused = false;
            }

            _auditPauseGate.Set();
            if (wasPaused)
            {
                EmitLog("LLM检查已恢复。");
                EmitCurrentTaskState();
                return;
            }

            EmitLog("恢复LLM检查已忽略：当前没有暂停中的LLM检查。");
        }

        /// <summary>
        /// Cancels only the running task. Queued tasks and saves are untouched, and the next queued
        /// task starts once the cancelled one has unwound through RunTask's finally block.
        /// </summary>
        public void CancelCurrentTask()
        {
            CancellationTokenSource cancellation;
            lock (_syncRoot)
            {
                cancellation = _activeCancellation;
            }

            if (cancellation != null && !cancellation.IsCancellationRequested)
            {
                EmitLog("收到取消指令：正在请求后台任务停止。");
                cancellation.Cancel();
                return;
            }

            EmitLog("取消指令已忽略：当前没有正在运行的后台任务。");
        }

        /// <summary>
        /// Cancels the running task, opens the pause gate so blocked workers wake and observe the
        /// cancellation, and clears the queue so RunTask's finally block finds nothing to start and
        /// returns the coordinator to idle. Calling it twice does nothing the second time.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CancelCurrentTask();
            _auditPauseGate.Set();
            lock (_syncRoot)
            {
                _isAuditPaused = false;
                _activeTaskWork = null;
                _activeTaskResumeWork = null;
                _activeTaskIsFullTm = false;
                _activeTaskResumeQueued = false;
                _queue.Clear();
            }
        }

        /// <summary>
        /// Decides whether a new task starts now, waits at the back of the queue, or jumps ahead
        /// and interrupts a running Full TM task. In the interrupting case the new item goes to the
        /// front followed by a resume entry for the Full TM work, and the running token is
        /// cancelled so the Full TM loop saves its checkpoint and exits.
        /// </summary>
        private void EnqueueInternal(
            string taskName,
            TmCleanerTaskKind kind,
            Func<CancellationToken, Task> work,
            bool isFullTm,
            bool canInterruptFullTm,
            Func<CancellationToken, Task> resumeWork = null)
        {
            var shouldStartDirectly = false;
            var shouldInterruptFullTm = false;
            var item = new QueuedTask(taskName, kind, work, isFullTm, resumeWork);
            CancellationTokenSource activeCancellation = null;
            lock (_syncRoot)
            {
                if (_isRunning)
                {
                    if (canInterruptFullTm && _activeTaskIsFullTm)
                    {
                        if (_activeTaskResumeQueued)
                        {
                            // A resume entry is already queued from an earlier interruption, so
                            // the new item alone goes in front of every queued entry, including
                            // that earlier interrupting task.
                            EnqueueAtFront(item, null);
                        }
                        else if (_activeTaskWork != null)
                        {
                            // Falls back to the original work when no resume delegate exists; both
                            // Full TM enqueue methods supply one.
                            var activeResumeWork = _activeTaskResumeWork ?? _activeTaskWork;
                            EnqueueAtFront(
                                item,
                                new QueuedTask(_activeTaskName, _activeTaskKind, activeResumeWork, true, activeResumeWork));
                            _activeTaskResumeQueued = true;
                        }
                        else
                        {
                            // No work delegate is recorded for the active task, so the item waits
                            // at the back; the active run is still cancelled below.
                            _queue.Enqueue(item);
                        }

                        activeCancellation = _activeCancellation;
                        // When cancellation was already requested by an earlier interruption,
                        // nothing is cancelled again and only the state event is raised.
                        shouldInterruptFullTm = activeCancellation != null && !activeCancellation.IsCancellationRequested;
                    }
                    else
                    {
                        _queue.Enqueue(item);
                    }
                }
                else
                {
                    // State is claimed inside the lock before RunTask is called, so a caller
                    // racing in here queues its task instead of starting a second one in parallel.
                    _isRunning = true;
                    _activeTaskName = taskName ?? string.Empty;
                    _activeTaskKind = kind;
                    _activeTaskWork = work;
                    _activeTaskResumeWork = resumeWork;
                    _activeTaskIsFullTm = isFullTm;
                    _activeTaskResumeQueued = false;
                    shouldStartDirectly = true;
                }
            }

            if (shouldInterruptFullTm)
            {
                EmitLog("当前范围复查已插队：正在暂停 Full TM，整库进度会写入断点并在插队任务后续查。");
                activeCancellation.Cancel();
                EmitCurrentTaskState();
                return;
            }

            if (!shouldStartDirectly)
            {
                EmitCurrentTaskState();
                return;
            }

            RunTask(taskName, kind, work, isFullTm, resumeWork);
        }

        /// <summary>
        /// Starts one task on the thread pool and returns at once. Cancellation and any other
        /// exception are caught and logged, so the fire-and-forget task never faults. Its finally
        /// block then either hands over to the next queued entry by calling RunTask again or clears
        /// all active state, reports idle and logs the end.
        /// </summary>
        private void RunTask(
            string taskName,
            TmCleanerTaskKind kind,
            Func<CancellationToken, Task> work,
            bool isFullTm,
            Func<CancellationToken, Task> resumeWork)
        {
            CancellationTokenSource cancellation;
            lock (_syncRoot)
            {
                // A new source per task, because the previous one is disposed when its task ends.
                cancellation = new CancellationTokenSource();
                _activeCancellation = cancellation;
                _activeTaskName = taskName ?? string.Empty;
                _activeTaskKind = kind;
                _activeTaskWork = work;
                _activeTaskResumeWork = resumeWork;
                _activeTaskIsFullTm = isFullTm;
                _activeTaskResumeQueued = false;
                _fullTmVerboseLogCounter = 0;
            }

            EmitTaskState(true, taskName, kind);
            EmitLog("后台任务启动：" + taskName + "。");
            _ = Task.Run(async () =>
            {
                try
                {
                    if (kind == TmCleanerTaskKind.LlmAudit)
                    {
                        // LLM tasks run a heartbeat beside the work; the linked source lets the
                        // heartbeat stop when the work ends as well as when the task is cancelled.
                        using (var heartbeatCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token))
                        {
                            var heartbeat = RunLlmHeartbeatAsync(taskName, heartbeatCancellation.Token);
                            try
                            {
                                await work(cancellation.Token).ConfigureAwait(false);
                            }
                            finally
                            {
                                // Stops the heartbeat and waits for it, so no reminder can be
                                // logged after the task-end message; its cancellation and any
                                // other error are ignored.
                                heartbeatCancellation.Cancel();
                                try
                                {
                                    await heartbeat.ConfigureAwait(false);
                                }
                                catch (OperationCanceledException)
                                {
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        await work(cancellation.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Both an explicit cancel and an interruption by a scope task end here; the
                    // finally block still starts the next queued entry.
                    EmitLog(taskName + " 已取消。");
                }
                catch (Exception ex)
                {
                    // Failures are logged with secrets masked and do not stop the queue.
                    EmitLog(taskName + " 失败：" + SanitizeForLog(ex.Message));
                }
                finally
                {
                    QueuedTask next = null;
                    var startNext = false;
                    lock (_syncRoot)
                    {
                        if (_activeCancellation != null)
                        {
                            _activeCancellation.Dispose();
                            _activeCancellation = null;
                        }

                        // A pause must not outlive its LLM task, or the next LLM task would block
                        // at its first gate check.
                        if (kind == TmCleanerTaskKind.LlmAudit)
                        {
                            _isAuditPaused = false;
                            _auditPauseGate.Set();
                        }

                        // _isRunning stays true during the handover, so enqueue calls arriving in
                        // between are queued rather than started.
                        if (_queue.Count > 0)
                        {
                            next = _queue.Dequeue();
                            _activeTaskName = next.Name;
                            _activeTaskKind = next.Kind;
                            _activeTaskResumeWork = next.ResumeWork;
                            startNext = true;
                        }
                        else
                        {
                            _isRunning = false;
                            _activeTaskName = string.Empty;
                            _activeTaskKind = TmCleanerTaskKind.Unknown;
                            _activeTaskWork = null;
                            _activeTaskResumeWork = null;
                            _activeTaskIsFullTm = false;
                            _activeTaskResumeQueued = false;
                            _isAuditPaused = false;
                            _auditPauseGate.Set();
                        }
                    }

                    if (startNext)
                    {
                        // Called outside the lock; RunTask resets every active field for the
                        // dequeued task, including its Full TM flag and work delegates.
                        RunTask(next.Name, next.Kind, next.Work, next.IsFullTm, next.ResumeWork);
                    }
                    else
                    {
                        EmitTaskState(false, taskName, kind);
                        EmitLog("后台任务结束：" + taskName + "。");
                    }
                }
            });
        }

        /// <summary>
        /// Rebuilds the queue as first, then second, then the old entries in their old order; null
        /// arguments are skipped. Callers hold _syncRoot, since the queue is not thread-safe.
        /// </summary>
        private void EnqueueAtFront(QueuedTask first, QueuedTask second)
        {
            var old = _queue.ToList();
            _queue.Clear();
            if (first != null)
            {
                _queue.Enqueue(first);
            }

            if (second != null)
            {
                _queue.Enqueue(second);
            }

            foreach (var task in old)
            {
                _queue.Enqueue(task);
            }
        }

        /// <summary>
        /// Wakes once a minute and logs a still-running reminder when no visible log appeared for
        /// 60 seconds. That reminder itself updates the timestamp, so a silent task gets one
        /// reminder per minute. Example: last log at t=0 and a check at t=65 s gives a 65 s gap and
        /// logs. It ends only by its token, whose cancellation throws out of the delay.
        /// </summary>
        private async Task RunLlmHeartbeatAsync(string taskName, CancellationToken token)
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(1), token).ConfigureAwait(false);
                var lastTicks = Interlocked.Read(ref _lastVisibleLogUtcTicks);
                // Zero ticks means nothing has been logged yet; DateTime.MinValue then makes the
                // gap huge, so the first check reminds.
                var lastVisibleLogUtc = lastTicks <= 0
                    ? DateTime.MinValue
                    : new DateTime(lastTicks, DateTimeKind.Utc);
                if ((DateTime.UtcNow - lastVisibleLogUtc).TotalSeconds >= 60)
                {
                    EmitLog("LLM 仍在运行：" + (taskName ?? string.Empty) + "，最近 60 秒没有新日志；如果需要停止，请点击“取消任务”。");
                }
            }
        }

        /// <summary>
        /// Waits for _saveSemaphore, runs ExecuteSaveAsync without a cancellation token, and
        /// releases the semaphore in finally so a failed save does not block later ones.
        /// </summary>
        private void RunSaveTask(
            string tmPath,
            IReadOnlyList<TmCleanerPendingChange> operations,
            string changedBy)
        {
            EmitLog("后台任务启动：写回TM（保存待处理项）。");
            _ = Task.Run(async () =>
            {
                await _saveSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    await ExecuteSaveAsync(tmPath, operations, changedBy, CancellationToken.None).ConfigureAwait(false);
                }
                finally
                {
                    _saveSemaphore.Release();
                    EmitLog("后台任务结束：写回TM（保存待处理项）。");
                }
            });
        }

        /// <summary>
        /// Checks run in order: items present, model name, base URL, then a live connectivity test.
        /// The first failure logs a skipped result and reports 0 of the item count. Only after all
        /// pass are the items audited, with the configured parallelism clamped to 1..16, or
        /// DefaultAuditConcurrency when it is 0 or less.
        /// </summary>
        private async Task ExecuteScopeAuditAsync(
            IReadOnlyList<TmCleanerAuditItem> items,
            string scopeName,
            string tmPath,
            CancellationToken token)
        {
            if (items == null || items.Count == 0)
            {
                EmitLog("LLM result=skipped：没有可处理的条目。");
                EmitProgress(scopeName, 0, 0);
                return;
            }

            // Settings are loaded and normalized each time the task runs, so changes made after
            // enqueueing still apply.
            var config = _apiConfigService.Load();
            config.Normalize();
            if (string.IsNullOrWhiteSpace(config.ModelName))
            {
                EmitLog("LLM result=skipped：未配置模型名称，请先在设置中填写。");
                EmitProgress(scopeName, 0, items.Count);
                return;
            }

            string baseUrlError;
            if (!config.TryValidateBaseUrl(out baseUrlError))
            {
                EmitLog("LLM result=skipped：" + baseUrlError);
                EmitProgress(scopeName, 0, items.Count);
                return;
            }

            if (!await EnsureLlmConnectivityPreflightAsync(config, scopeName, token, items.Count).ConfigureAwait(false))
            {
                return;
            }

            EmitLog("LLM审校准备完成：范围=" + scopeName + "，条目数=" + items.Count.ToString(CultureInfo.InvariantCulture) + "。");
            await ExecuteAuditItemsAsync(
                items,
                scopeName,
                tmPath,
                config,
                token,
                maxConcurrencyOverride: config.MaxParallelLlmRequests).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns the start mode into a plan. Auto becomes ConfiguredTuId when the settings hold a
        /// start ID above 0, else Checkpoint. StartFromBeginning clears this TM's checkpoint and
        /// returns an empty plan. ConfiguredTuId uses a positive requested ID, else the configured
        /// one: settings 5000 with request 0 gives 5000, request 7000 gives 7000.
        /// AfterCurrentMaxFindingTuId takes the requested ID as given. Both explicit ID modes
        /// ignore the checkpoint without clearing it.
        /// </summary>
        private static FullTmStartPlan BuildFullTmStartPlan(
            string tmPath,
            TmCleanerApiConfig config,
            TmCleanerFullTmStartMode startMode,
            int requestedStartTuId,
            Action<string> emitLog,
            TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            var safeConfig = config ?? new TmCleanerApiConfig();
            var configuredStartTuId = Math.Max(0, safeConfig.FullTmStartTuId);
            var requestedStart = Math.Max(0, requestedStartTuId);
            var mode = startMode == TmCleanerFullTmStartMode.Auto
                ? configuredStartTuId > 0
                    ? TmCleanerFullTmStartMode.ConfiguredTuId
                    : TmCleanerFullTmStartMode.Checkpoint
                : startMode;

            if (mode == TmCleanerFullTmStartMode.StartFromBeginning)
            {
                TmCleanerFullTmAuditCheckpointStore.Reset(tmPath, auditKind);
                emitLog?.Invoke("Full TM 起点：从头检查，已忽略此 TM 的旧断点。");
                return new FullTmStartPlan();
            }

            if (mode == TmCleanerFullTmStartMode.ConfiguredTuId)
            {
                var effectiveStart = requestedStart > 0 ? requestedStart : configuredStartTuId;
                emitLog?.Invoke(
                    "Full TM 起点：按设置的内部 TU ID，从内部 TU ID >= " +
                    effectiveStart.ToString(CultureInfo.InvariantCulture) +
                    " 开始；本次忽略旧断点。");
                return new FullTmStartPlan
                {
                    StartTuId = effectiveStart
                };
            }

            if (mode == TmCleanerFullTmStartMode.AfterCurrentMaxFindingTuId)
            {
                emitLog?.Invoke(
                    "Full TM 起点：按当前问题列表最大内部 TU ID 之后继续，从内部 TU ID >= " +
                    requestedStart.ToString(CultureInfo.InvariantCulture) +
                    " 开始；本次忽略旧断点。");
                return new FullTmStartPlan
                {
                    StartTuId = requestedStart
                };
            }

            // Checkpoint mode: a checkpoint flagged as needing a coverage reset aborts the run
            // with an error before any audit request is sent.
            var checkpoint = TmCleanerFullTmAuditCheckpointStore.LoadState(tmPath, emitLog, auditKind);
            if (checkpoint.RequiresCoverageReset)
            {
                throw new InvalidOperationException(
                    "LLM 断点覆盖率不可信，本次未发送审校请求。请选择从头检查或明确起始 TU，并设置本次条目上限后重新启动。");
            }
            var completedTuKeys = checkpoint.CompletedTuKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var completedCount = completedTuKeys.Count;
            var resumeAfterTuId = Math.Max(0, checkpoint.ResumeAfterTuId);
            // Only logged: a count-only checkpoint gives no start ID or keys, so the plan below
            // starts from the first TU and rebuilds the key set as it goes.
            if (completedCount == 0 &&
                resumeAfterTuId <= 0 &&
                TmCleanerFullTmAuditCheckpointStore.LoadCompletedCount(tmPath, emitLog, auditKind) > 0)
            {
                emitLog?.Invoke("Full TM 断点仍是旧的计数格式；为避免漏检，本次改用 TU-key 断点重新校准。");
            }

            // Resumes one past the last contiguously finished ID; the int.MaxValue check keeps the
            // +1 from overflowing. Example: resume-after 1200 gives start 1201 and an initial
            // count of 0, since finished keys at or above 1201 are counted again during the scan.
            // With resume-after 0 and 300 stored keys the scan starts at the first TU and the
            // count starts at 300.
            var startTuId = resumeAfterTuId > 0 && resumeAfterTuId < int.MaxValue
                ? resumeAfterTuId + 1
                : 0;
            return new FullTmStartPlan
            {
                UsesCheckpoint = true,
                InitialProcessedCount = startTuId > 0 ? 0 : completedCount,
                StartTuId = startTuId,
                ResumeAfterTuId = resumeAfterTuId,
                CompletedTuKeys = completedTuKeys
            };
        }

        /// <summary>
        /// Streams the whole TM through the LLM page by page. Each page's pending TUs are split
        /// into batches; up to maxConcurrency batches run at once, each sending its items one at a
        /// time, and every success adds the TU key through markCompletedForCheckpoint. The key set
        /// and resumeAfterTuId are saved as a checkpoint at intervals, on cancellation, on read
        /// errors and at the end. A page with any failed request ends the run after that page,
        /// keeping the checkpoint for a retry.
        /// </summary>
        private async Task ExecuteFullTmAuditAsync(
            string tmPath,
            TmCleanerFullTmStartMode startMode,
            int requestedStartTuId,
            int maxTuCount,
            CancellationToken token)
        {
            // These early exits log a skipped result and report 0/0 before the start plan is
            // built, so no checkpoint is touched.
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                EmitLog("Full TM result=skipped：TM 路径为空。");
                EmitProgress("Full TM", 0, 0);
                return;
            }

            if (!File.Exists(tmPath))
            {
                EmitLog("Full TM result=skipped：TM 文件不存在 -> " + tmPath);
                EmitProgress("Full TM", 0, 0);
                return;
            }

            var config = _apiConfigService.Load();
            config.Normalize();
            if (string.IsNullOrWhiteSpace(config.ModelName))
            {
                EmitLog("Full TM result=skipped：未配置模型名称，请先在设置中填写。");
                EmitProgress("Full TM", 0, 0);
                return;
            }

            string baseUrlError;
            if (!config.TryValidateBaseUrl(out baseUrlError))
            {
                EmitLog("Full TM result=skipped：" + baseUrlError);
                EmitProgress("Full TM", 0, 0);
                return;
            }
            // The plan is built before the connectivity check, so StartFromBeginning clears the
            // checkpoint even when the check then fails.
            var startPlan = BuildFullTmStartPlan(tmPath, config, startMode, requestedStartTuId, EmitLog);

            // Progress total 0 because the TU count is not known yet.
            if (!await EnsureLlmConnectivityPreflightAsync(config, "Full TM", token, 0).ConfigureAwait(false))
            {
                return;
            }

            // Batch size is clamped to 1..DefaultPageSize (a setting of 250 gives 100, 0 gives 1)
            // and parallel batches to 1..16.
            var batchSize = Math.Max(1, Math.Min(DefaultPageSize, config.FullTmBatchSize));
            var startTuId = startPlan.StartTuId;
            var safeMaxTuCount = Math.Max(0, maxTuCount);
            var maxConcurrency = Math.Max(1, Math.Min(16, config.MaxParallelLlmRequests));

            // The TM is opened once for the scan; the background count opens its own instance.
            var tm = new FileBasedTranslationMemory(tmPath);
            var direction = ResolveLanguageDirection(tm);

            EmitLog("Full TM 后台任务已启动。");
            EmitLog($"Full TM LLM 每批递送 {batchSize.ToString(CultureInfo.InvariantCulture)} 条，并发请求数 {maxConcurrency.ToString(CultureInfo.InvariantCulture)}。");
            if (safeMaxTuCount > 0)
            {
                EmitLog("Full TM per-run TU limit: " + safeMaxTuCount.ToString(CultureInfo.InvariantCulture) + ".");
            }
            var totalUnits = 0;
            // With a per-run limit the total is known up front and nothing is counted; otherwise
            // the TUs from the start ID on are counted in parallel and TryApplyFullTmTotal picks
            // the result up once it is ready.
            var totalCountTask = safeMaxTuCount > 0
                ? null
                : Task.Run(() => CountTranslationUnits(tmPath, startTuId, token), token);

            var processed = startPlan.InitialProcessedCount;
            var page = 0;
            var auditedTuCountThisRun = 0;
            var successfulTuCountThisRun = 0;
            var failedTuCountThisRun = 0;
            var hitPerRunTuLimit = false;
            // In limit mode progress is shown against processed plus the limit, computed in long
            // and capped at int.MaxValue: 300 already done and a limit of 1000 show 300/1300.
            var maxProgressTotal = safeMaxTuCount > 0
                ? (int)Math.Min(int.MaxValue, (long)processed + safeMaxTuCount)
                : 0;
            if (safeMaxTuCount > 0)
            {
                totalUnits = maxProgressTotal;
            }
            // Copied with a case-insensitive comparer, so keys that differ only in letter case
            // count as the same TU.
            var completedTuKeys = new HashSet<string>(
                startPlan.CompletedTuKeys ?? new HashSet<string>(),
                StringComparer.OrdinalIgnoreCase);
            // Set whenever keys or resumeAfterTuId changed after the last save; it decides whether
            // a cancelled or partial run must save again.
            var checkpointDirty = false;
            var resumeAfterTuId = Math.Max(0, startPlan.ResumeAfterTuId);
            if (startPlan.UsesCheckpoint && startPlan.StartTuId > 0)
            {
                EmitLog("Full TM 断点续查：从已返回的内部 TU ID " + startPlan.ResumeAfterTuId.ToString(CultureInfo.InvariantCulture) +
                    " 之后继续；本次从内部 TU ID >= " + startTuId.ToString(CultureInfo.InvariantCulture) + " 开始。");
            }
            else if (startPlan.StartTuId > 0)
            {
                EmitLog("Full TM 本次按用户指定起始内部 TU ID 执行：从内部 TU ID >= " + startTuId.ToString(CultureInfo.InvariantCulture) + " 开始，忽略旧断点。");
            }
            else if (startPlan.UsesCheckpoint && processed > 0)
            {
                EmitLog("Full TM 已发现断点：将从上次进度继续，已处理 " + processed.ToString(CultureInfo.InvariantCulture) + "/" + totalUnits.ToString(CultureInfo.InvariantCulture) + " 条。");
            }
            EmitProgress("Full TM", processed, totalUnits);
            EmitLog("Full TM 使用流式审校：后台快速读取 TU 总数，先开始处理，读取完成后补齐总进度。");
            var iterator = CreateRegularIterator(DefaultPageSize);
            var scanCompleted = false;
            var pagesSinceCheckpoint = 0;
            var processedSinceCheckpoint = 0;
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // Cancellation and pause are checked before each page is read; a paused run
                    // blocks here until resumed or cancelled.
                    WaitIfAuditPaused(token);

                    if (safeMaxTuCount > 0 && auditedTuCountThisRun >= safeMaxTuCount)
                    {
                        hitPerRunTuLimit = true;
                        break;
                    }

                    if (safeMaxTuCount <= 0)
                    {
                        // Non-blocking: applies the background count only if it has already
                        // finished.
                        TryApplyFullTmTotal(totalCountTask, ref totalUnits, processed);
                    }

                    TranslationUnit[] units;
                    try
                    {
                        units = direction.GetTranslationUnits(ref iterator);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A read failure saves what is done and ends the task with an error
                        // wrapping the original, instead of treating the TM as fully scanned.
                        TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                            tmPath,
                            completedTuKeys,
                            resumeAfterTuId,
                            TmCleanerFullTmAuditKind.Llm);
                        throw new InvalidOperationException(
                            "Full TM scan stopped while reading TU data; checkpoint retained after " +
                            processed.ToString(CultureInfo.InvariantCulture) +
                            " processed units.",
                            ex);
                    }
                    // An empty page means the iterator reached the end.
                    if (units == null || units.Length == 0)
                    {
                        scanCompleted = true;
                        break;
                    }

                    page++;
                    var pageItems = new List<TmCleanerAuditItem>();
                    foreach (var unit in units)
                    {
                        // The limit counts TUs sent earlier this run plus those already collected
                        // on this page, so a page never carries more than what remains: a limit of
                        // 1000 with 950 sent stops collecting after 50.
                        if (safeMaxTuCount > 0 && auditedTuCountThisRun + pageItems.Count >= safeMaxTuCount)
                        {
                            hitPerRunTuLimit = true;
                            break;
                        }

                        if (unit == null || unit.ResourceId == null)
                        {
                            continue;
                        }

                        // Units below the start ID are read but not audited.
                        if (startTuId > 0 && unit.ResourceId.Id < startTuId)
                        {
                            continue;
                        }

                        var tuId = unit.ResourceId.Id;
                        var tuGuidText = unit.ResourceId.Guid.ToString("D");
                        var tuKey = TmCleanerFullTmAuditCheckpointStore.BuildTuKey(tuId.ToString(CultureInfo.InvariantCulture), tuGuidText);
                        // Already finished TUs are skipped. In checkpoint-resume-by-ID mode
                        // processed started at 0, so each one met here is counted, with progress
                        // sent at the first and every 500th; in the other checkpoint case the
                        // stored count already includes them.
                        if (!string.IsNullOrWhiteSpace(tuKey) && completedTuKeys.Contains(tuKey))
                        {
                            if (startPlan.UsesCheckpoint && startPlan.StartTuId > 0)
                            {
                                processed++;
                                if (processed == 1 || processed % 500 == 0)
                                {
                                    EmitProgress("Full TM", processed, totalUnits);
                                }
                            }
                            continue;
                        }

                        // Builds the audit item from projections of both segments: review text
                        // goes in Source and Target, with native text, tag markers, plain text and
                        // tag context kept beside it; TagProjectionSchemaVersion 1 labels this
                        // projection format.
                        var cultures = TmCleanerAuditCultureResolver.Resolve(unit, direction);
                        var sourceProjection = TmCleanerSegmentProjectionService.Project(unit.SourceSegment);
                        var targetProjection = TmCleanerSegmentProjectionService.Project(unit.TargetSegment);
                        pageItems.Add(new TmCleanerAuditItem
                        {
                            TuId = unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture),
                            TuGuid = unit.ResourceId.Guid.ToString("D"),
                            TmPath = tmPath,
                            Source = sourceProjection.ReviewText,
                            Target = targetProjection.ReviewText,
                            SourceRawText = sourceProjection.NativeText,
                            TargetRawText = targetProjection.NativeText,
                            SourcePlainText = sourceProjection.PlainText,
                            TargetPlainText = targetProjection.PlainText,
                            SourceCulture = cultures.SourceCulture,
                            TargetCulture = cultures.TargetCulture,
                            SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                            TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                            SourceTagContextJson = sourceProjection.TagContextJson,
                            TargetTagContextJson = targetProjection.TagContextJson,
                            TagProjectionSchemaVersion = 1
                        });
                    }

                    if (ShouldEmitPageProgressLog(page))
                    {
                        EmitLog("正在读取 TM 第 " + page.ToString(CultureInfo.InvariantCulture) +
                            " 页（本页 " + units.Length.ToString(CultureInfo.InvariantCulture) +
                            " 条，待审 " + pageItems.Count.ToString(CultureInfo.InvariantCulture) + " 条）。");
                    }

                    // Nothing left to audit on this page: a short page ends the scan, a full page
                    // moves on to the next.
                    if (pageItems.Count == 0)
                    {
                        if (units.Length < DefaultPageSize)
                        {
                            scanCompleted = true;
                            break;
                        }
                        continue;
                    }

                    var pageFailureCount = 0;
                    var batchNumber = 0;
                    // Each batch becomes one Task.Run. batchGate admits at most maxConcurrency of
                    // them, and the loop waits on it before starting the next, so no further batch
                    // starts while every slot is busy.
                    var batches = BatchAuditItems(pageItems, batchSize).ToList();
                    var batchTasks = new List<Task>();
                    var batchSyncRoot = new object();
                    // Runs on worker threads for each successful item. Under batchSyncRoot it adds
                    // the key once, so a duplicate changes no counter, then moves resumeAfterTuId
                    // only across a contiguous run of finished items in page order, so a resumed
                    // run never starts past a TU still in flight or failed.
                    Action<TmCleanerAuditItem> markCompletedForCheckpoint = completedItem =>
                    {
                        if (completedItem == null)
                        {
                            return;
                        }

                        lock (batchSyncRoot)
                        {
                            var key = TmCleanerFullTmAuditCheckpointStore.BuildTuKey(completedItem.TuId, completedItem.TuGuid);
                            if (!string.IsNullOrWhiteSpace(key) && completedTuKeys.Add(key))
                            {
                                checkpointDirty = true;
                                processed++;
                                successfulTuCountThisRun++;
                                processedSinceCheckpoint++;
                            }

                            var candidateResumeAfterTuId = ResolveContiguousResumeAfterTuId(
                                pageItems,
                                completedTuKeys,
                                resumeAfterTuId);
                            if (candidateResumeAfterTuId > resumeAfterTuId)
                            {
                                resumeAfterTuId = candidateResumeAfterTuId;
                                checkpointDirty = true;
                            }
                        }
                    };
                    // One gate per page, disposed only after all of the page's batches have been
                    // awaited.
                    var batchGate = new SemaphoreSlim(maxConcurrency, maxConcurrency);
                    try
                    {
                        foreach (var batch in batches)
                        {
                            token.ThrowIfCancellationRequested();
                            WaitIfAuditPaused(token);
                            // Batch logs appear for the first batch of every page and for every
                            // batch on pages that log progress.
                            var shouldLogBatch = ShouldEmitPageProgressLog(page) || batchNumber == 0;
                            var capturedBatchNumber = ++batchNumber;
                            var capturedBatchItems = batch;
                            await batchGate.WaitAsync(token).ConfigureAwait(false);
                            var batchTask = Task.Run(async () =>
                            {
                                try
                                {
                                    token.ThrowIfCancellationRequested();
                            WaitIfAuditPaused(token);
                            if (shouldLogBatch)
                            {
                                EmitLog($"Full TM 第 {page.ToString(CultureInfo.InvariantCulture)} 页第 {capturedBatchNumber.ToString(CultureInfo.InvariantCulture)} 批已提交（{capturedBatchItems.Count.ToString(CultureInfo.InvariantCulture)} 条）。");
                            }

                            // Items within a batch go one at a time (override 1); the page's
                            // parallelism comes from running batches together. Per-item logs and
                            // progress events are off, and each success reports through the
                            // checkpoint callback.
                            var batchResult = await ExecuteAuditItemsAsync(
                                capturedBatchItems,
                                "Full TM 第 " + page.ToString(CultureInfo.InvariantCulture) + " 页第 " + capturedBatchNumber.ToString(CultureInfo.InvariantCulture) + " 批",
                                tmPath,
                                config,
                                token,
                                progressTaskName: "Full TM",
                                progressOffset: 0,
                                progressTotal: totalUnits,
                                logItemLifecycle: false,
                                maxConcurrencyOverride: 1,
                                emitProgressUpdates: false,
                                itemCompletedCallback: markCompletedForCheckpoint).ConfigureAwait(false);

                            var persistedProcessed = processed;
                            var shouldPersistCheckpoint = false;
                            lock (batchSyncRoot)
                            {
                                // Attempted is succeeded plus failed, so failed TUs also use up
                                // the per-run limit.
                                auditedTuCountThisRun += batchResult.Attempted;
                                failedTuCountThisRun += batchResult.Failed;
                                pageFailureCount += batchResult.Failed;
                                persistedProcessed = processed;
                                // Every 500 newly finished TUs a batch triggers a save. The
                                // snapshot is copied under the lock and written outside it, so
                                // other batches keep updating the live set meanwhile.
                                if (processedSinceCheckpoint >= 500)
                                {
                                    pagesSinceCheckpoint = 0;
                                    processedSinceCheckpoint = 0;
                                    shouldPersistCheckpoint = true;
                                }
                            }

                                    if (shouldLogBatch || batchResult.Failed > 0)
                                    {
                                        EmitLog($"Full TM 第 {page.ToString(CultureInfo.InvariantCulture)} 页第 {capturedBatchNumber.ToString(CultureInfo.InvariantCulture)} 批已返回，整库累计成功审校 {persistedProcessed.ToString(CultureInfo.InvariantCulture)}/{totalUnits.ToString(CultureInfo.InvariantCulture)} 条，本批失败 {batchResult.Failed.ToString(CultureInfo.InvariantCulture)} 条。");
                                    }
                                    EmitProgress("Full TM", persistedProcessed, totalUnits);

                                    HashSet<string> checkpointSnapshot = null;
                                    var checkpointResumeAfterTuId = 0;
                                    lock (batchSyncRoot)
                                    {
                                        if (shouldPersistCheckpoint)
                                        {
                                            checkpointSnapshot = new HashSet<string>(
                                                completedTuKeys,
                                                StringComparer.OrdinalIgnoreCase);
                                            checkpointResumeAfterTuId = resumeAfterTuId;
                                            checkpointDirty = false;
                                        }
                                    }
                                    if (checkpointSnapshot != null)
                                    {
                                        TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                                            tmPath,
                                            checkpointSnapshot,
                                            checkpointResumeAfterTuId,
                                            TmCleanerFullTmAuditKind.Llm);
                                    }
                                }
                                finally
                                {
                                    batchGate.Release();
                                }
                            });
                            batchTasks.Add(batchTask);
                        }

                        try
                        {
                            // Task.WhenAll completes only after every started batch ends, so the
                            // cancellation is rethrown unchanged once none of them still touches
                            // the shared counters.
                            await Task.WhenAll(batchTasks).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException cancellation)
                        {
                            try
                            {
                                await Task.WhenAll(batchTasks).ConfigureAwait(false);
                            }
                            catch
                            {
                            }

                            throw cancellation;
                        }
                    }
                    finally
                    {
                        // Batches already started are awaited before the gate is disposed, so
                        // their release never hits a disposed gate.
                        try
                        {
                            await Task.WhenAll(batchTasks).ConfigureAwait(false);
                        }
                        catch
                        {
                        }

                        batchGate.Dispose();
                    }

                    // Any failure on the page ends the run here. Finished keys are already
                    // recorded, so a resumed run retries only failed and unread TUs.
                    if (pageFailureCount > 0)
                    {
                        checkpointDirty = true;
                        break;
                    }
                    else
                    {
                        // Between pages the background count is checked again.
                        if (safeMaxTuCount <= 0)
                        {
                            TryApplyFullTmTotal(totalCountTask, ref totalUnits, processed);
                        }
                        pagesSinceCheckpoint++;
                        // Regular checkpoint every 5 pages or 500 TUs since the last save,
                        // whichever comes first; a batch-level save also resets both counters.
                        if (pagesSinceCheckpoint >= 5 || processedSinceCheckpoint >= 500)
                        {
                            TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                                tmPath,
                                completedTuKeys,
                                resumeAfterTuId,
                                TmCleanerFullTmAuditKind.Llm);
                            pagesSinceCheckpoint = 0;
                            processedSinceCheckpoint = 0;
                            checkpointDirty = false;
                        }
                        if (ShouldEmitPageProgressLog(page))
                        {
                            EmitLog("已完成到第 " + page.ToString(CultureInfo.InvariantCulture) + " 页，整库累计处理 " + processed.ToString(CultureInfo.InvariantCulture) + "/" + totalUnits.ToString(CultureInfo.InvariantCulture) + " 条。");
                        }

                        // A short page is the last one. When the per-run limit was hit the loop
                        // stops without marking the scan complete, so the checkpoint is kept.
                        if (units.Length < DefaultPageSize && !hitPerRunTuLimit)
                        {
                            scanCompleted = true;
                            break;
                        }
                        if (hitPerRunTuLimit)
                        {
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation, including an interruption by a scope task, unsaved progress is
                // written before rethrowing, so the queued resume entry continues from it.
                if (processedSinceCheckpoint > 0 || checkpointDirty)
                {
                    TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                        tmPath,
                        completedTuKeys,
                        resumeAfterTuId,
                        TmCleanerFullTmAuditKind.Llm);
                }

                throw;
            }

            try
            {
                // If the count never arrived during the scan it is awaited here so the final
                // report has a total; a failed count is logged only when no total is known.
                if (safeMaxTuCount <= 0 && totalUnits <= 0 && totalCountTask != null)
                {
                    var finalCount = await totalCountTask.ConfigureAwait(false);
                    totalUnits = Math.Max(0, finalCount);
                    EmitProgress("Full TM", processed, totalUnits);
                    EmitLog("Full TM 总句段数已读取：" + totalUnits.ToString(CultureInfo.InvariantCulture) + " 条。");
                }
            }
            catch (OperationCanceledException)
            {
                if (processedSinceCheckpoint > 0 || checkpointDirty)
                {
                    TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                        tmPath,
                        completedTuKeys,
                        resumeAfterTuId,
                        TmCleanerFullTmAuditKind.Llm);
                }

                throw;
            }
            catch (Exception ex)
            {
                if (totalUnits == 0)
                {
                    EmitLog("Full TM 总句段数读取失败，将继续只显示已处理数量：" + SanitizeForLog(ex.Message));
                }
            }

            // Only a finished scan with no failures clears the checkpoint, so the next
            // Checkpoint-mode run starts over; any other ending saves whatever is still unsaved.
            if (scanCompleted && failedTuCountThisRun == 0)
            {
                TmCleanerFullTmAuditCheckpointStore.Reset(tmPath, TmCleanerFullTmAuditKind.Llm);
            }
            else if (processedSinceCheckpoint > 0 || checkpointDirty || hitPerRunTuLimit)
            {
                TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                    tmPath,
                    completedTuKeys,
                    resumeAfterTuId,
                    TmCleanerFullTmAuditKind.Llm);
                checkpointDirty = false;
            }

            if (hitPerRunTuLimit)
            {
                EmitLog("Full TM reached the per-run TU limit; checkpoint retained for the next run.");
            }
            EmitProgress("Full TM", processed, totalUnits);
            // Completed only when the scan finished with no failures. With failures the label is
            // partial if anything succeeded this run, else failed; an unfinished scan without
            // failures is partial.
            var resultLabel = failedTuCountThisRun > 0
                ? (successfulTuCountThisRun > 0 ? "partial" : "failed")
                : (scanCompleted ? "completed" : "partial");
            EmitLog("Full TM result=" + resultLabel + ": 本次成功审校 " +
                successfulTuCountThisRun.ToString(CultureInfo.InvariantCulture) + " 条，失败 " +
                failedTuCountThisRun.ToString(CultureInfo.InvariantCulture) + " 条，累计成功 " +
                processed.ToString(CultureInfo.InvariantCulture) + "/" + totalUnits.ToString(CultureInfo.InvariantCulture) + " 条。" +
                (failedTuCountThisRun > 0 ? " 已保留断点；恢复审校将重试失败及未完成的 TU。" : string.Empty));
        }

        /// <summary>
        /// Local QA over the whole TM, with the same paging, start plan and key skipping as the LLM
        /// scan but no connectivity check, no pause gate and no parallel batches. Each page is
        /// inspected in one call, all its items are marked done, and the checkpoint is saved after
        /// every page. A read error ends the scan, noted only in the debug log, and leaves the last
        /// per-page checkpoint in place.
        /// </summary>
        private async Task ExecuteFullTmLocalQaAuditAsync(
            string tmPath,
            TmCleanerFullTmStartMode startMode,
            int requestedStartTuId,
            int maxTuCount,
            CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                EmitLog("Local QA Full TM skipped: TM path is empty.");
                EmitProgress("Local QA Full TM", 0, 0);
                return;
            }

            if (!File.Exists(tmPath))
            {
                EmitLog("Local QA Full TM skipped: TM file does not exist -> " + tmPath);
                EmitProgress("Local QA Full TM", 0, 0);
                return;
            }

            // The TM and its language direction are resolved before the start plan, so a TM
            // without a direction fails the task before the checkpoint can be cleared.
            var tm = new FileBasedTranslationMemory(tmPath);
            var direction = ResolveLanguageDirection(tm);
            var config = _apiConfigService.Load();
            config.Normalize();
            var startPlan = BuildFullTmStartPlan(tmPath, config, startMode, requestedStartTuId, EmitLog, TmCleanerFullTmAuditKind.LocalQa);
            var startTuId = startPlan.StartTuId;
            var safeMaxTuCount = Math.Max(0, maxTuCount);
            var iterator = CreateRegularIterator(DefaultPageSize);
            var page = 0;
            var processed = startPlan.InitialProcessedCount;
            var auditedTuCountThisRun = 0;
            var hitPerRunTuLimit = false;
            var scanCompleted = false;
            // Without a limit the total stays 0, since this scan never counts the TM beforehand.
            var progressTotal = safeMaxTuCount > 0
                ? (int)Math.Min(int.MaxValue, (long)processed + safeMaxTuCount)
                : 0;
            var completedTuKeys = new HashSet<string>(
                startPlan.CompletedTuKeys ?? new HashSet<string>(),
                StringComparer.OrdinalIgnoreCase);
            var resumeAfterTuId = Math.Max(0, startPlan.ResumeAfterTuId);
            EmitLog("Local QA Full TM started. TM=" + tmPath);
            if (startTuId > 0)
            {
                EmitLog("Local QA Full TM 使用用户起始内部 TU ID：" + startTuId.ToString(CultureInfo.InvariantCulture) + "。");
            }
            if (safeMaxTuCount > 0)
            {
                EmitLog("Local QA Full TM per-run TU limit: " + safeMaxTuCount.ToString(CultureInfo.InvariantCulture) + ".");
            }
            EmitLog("Local QA Full TM streams TM pages without pre-counting rows.");
            EmitProgress("Local QA Full TM", processed, progressTotal);

            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (safeMaxTuCount > 0 && auditedTuCountThisRun >= safeMaxTuCount)
                {
                    hitPerRunTuLimit = true;
                    break;
                }

                TranslationUnit[] units;
                try
                {
                    units = direction.GetTranslationUnits(ref iterator);
                }
                catch (Exception ex)
                {
                    // The task does not fail; scanCompleted stays false, so the checkpoint is
                    // neither cleared nor saved again.
                    LocalLogger.AppendDebugLog("[TmCleaner] TM scan aborted on an invalid translation unit: " + ex.Message);
                    break;
                }
                if (units == null || units.Length == 0)
                {
                    scanCompleted = true;
                    break;
                }

                page++;
                var pageItems = new List<TmCleanerAuditItem>();
                foreach (var unit in units)
                {
                    if (safeMaxTuCount > 0 && auditedTuCountThisRun + pageItems.Count >= safeMaxTuCount)
                    {
                        hitPerRunTuLimit = true;
                        break;
                    }

                    if (unit == null || unit.ResourceId == null)
                    {
                        continue;
                    }

                    if (startTuId > 0 && unit.ResourceId.Id < startTuId)
                    {
                        continue;
                    }

                    var tuKey = TmCleanerFullTmAuditCheckpointStore.BuildTuKey(
                        unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture),
                        unit.ResourceId.Guid.ToString("D"));
                    if (!string.IsNullOrWhiteSpace(tuKey) && completedTuKeys.Contains(tuKey))
                    {
                        continue;
                    }

                    var cultures = TmCleanerAuditCultureResolver.Resolve(unit, direction);
                    var sourceProjection = TmCleanerSegmentProjectionService.Project(unit.SourceSegment);
                    var targetProjection = TmCleanerSegmentProjectionService.Project(unit.TargetSegment);
                    pageItems.Add(new TmCleanerAuditItem
                    {
                        TuId = unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture),
                        TuGuid = unit.ResourceId.Guid.ToString("D"),
                        TmPath = tmPath,
                        Source = sourceProjection.ReviewText,
                        Target = targetProjection.ReviewText,
                        SourceRawText = sourceProjection.NativeText,
                        TargetRawText = targetProjection.NativeText,
                        SourcePlainText = sourceProjection.PlainText,
                        TargetPlainText = targetProjection.PlainText,
                        SourceCulture = cultures.SourceCulture,
                        TargetCulture = cultures.TargetCulture,
                        SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                        TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                        SourceTagContextJson = sourceProjection.TagContextJson,
                        TargetTagContextJson = targetProjection.TagContextJson,
                        TagProjectionSchemaVersion = 1
                    });
                }

                if (ShouldEmitPageProgressLog(page))
                {
                    EmitLog("Local QA Full TM page " + page.ToString(CultureInfo.InvariantCulture) + ": " +
                        pageItems.Count.ToString(CultureInfo.InvariantCulture) + " rows.");
                }

                // Empty page: continue on a full page, or when the limit was hit so the check at
                // the loop top stops; otherwise the scan ends.
                if (pageItems.Count == 0)
                {
                    if (units.Length >= DefaultPageSize || hitPerRunTuLimit)
                    {
                        continue;
                    }
                    scanCompleted = true;
                    break;
                }

                // resumeAfterTuId can jump to the page's highest ID, because every item on the
                // page is inspected before the checkpoint is saved.
                var pageMaxTuId = ResolveMaxTuId(pageItems);
                // The running processed count is the progress offset, so page progress continues
                // from earlier pages.
                var pageProcessed = await ExecuteLocalQaAuditAsync(
                    pageItems,
                    "Local QA Full TM page " + page.ToString(CultureInfo.InvariantCulture),
                    token,
                    "Local QA Full TM",
                    processed,
                    progressTotal,
                    false).ConfigureAwait(false);
                processed += pageProcessed;
                auditedTuCountThisRun += pageProcessed;
                // Every item on the page is marked done, whether or not it produced findings.
                foreach (var item in pageItems)
                {
                    var key = item == null
                        ? string.Empty
                        : TmCleanerFullTmAuditCheckpointStore.BuildTuKey(item.TuId, item.TuGuid);
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        completedTuKeys.Add(key);
                    }
                }

                if (pageMaxTuId > resumeAfterTuId)
                {
                    resumeAfterTuId = pageMaxTuId;
                }

                TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                    tmPath,
                    completedTuKeys,
                    resumeAfterTuId,
                    TmCleanerFullTmAuditKind.LocalQa);
                if (units.Length >= DefaultPageSize || hitPerRunTuLimit)
                {
                    continue;
                }
                scanCompleted = true;
                break;
            }

            // When the limit was hit the checkpoint is saved again; a finished scan clears it; a
            // scan stopped by a read error keeps the last per-page save.
            if (hitPerRunTuLimit)
            {
                TmCleanerFullTmAuditCheckpointStore.SaveCompletedTuKeys(
                    tmPath,
                    completedTuKeys,
                    resumeAfterTuId,
                    TmCleanerFullTmAuditKind.LocalQa);
                EmitLog("Local QA Full TM reached the per-run TU limit; checkpoint retained for the next run.");
            }
            else if (scanCompleted)
            {
                TmCleanerFullTmAuditCheckpointStore.Reset(tmPath, TmCleanerFullTmAuditKind.LocalQa);
            }
            EmitProgress("Local QA Full TM", processed, progressTotal);
            EmitLog("Local QA Full TM completed: processed " + processed.ToString(CultureInfo.InvariantCulture) + " rows.");
        }

        /// <summary>
        /// Every path ends by raising SaveCompleted: an error for an empty path, an empty result
        /// when there is nothing to write, otherwise the write service's result or the exception it
        /// threw. Callers learn the outcome from that event, since the task itself is never
        /// observed.
        /// </summary>
        private async Task ExecuteSaveAsync(
            string tmPath,
            IReadOnlyList<TmCleanerPendingChange> operations,
            string changedBy,
            CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                EmitLog("写回未执行：TM 路径为空。");
                EmitSaveCompleted(tmPath, operations, changedBy, null, new InvalidOperationException("TM path is empty."));
                return;
            }

            if (operations == null || operations.Count == 0)
            {
                EmitLog("写回未执行：没有待处理项。");
                EmitSaveCompleted(
                    tmPath,
                    operations,
                    changedBy,
                    new TmCleanerTmWriteResult(),
                    null);
                return;
            }

            EmitLog("写回任务开始：待写回 " + operations.Count.ToString(CultureInfo.InvariantCulture) + " 项。");
            try
            {
                var writeResult = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    return _tmWriteService.Save(tmPath, operations, changedBy);
                }, token).ConfigureAwait(false);

                EmitLog("写回完成：saved=" + writeResult.SavedCount.ToString(CultureInfo.InvariantCulture) + "，deleted=" + writeResult.DeletedCount.ToString(CultureInfo.InvariantCulture) + "，skipped=" + writeResult.SkippedCount.ToString(CultureInfo.InvariantCulture) + "。");
                // Per-TU logs are capped at 50 saved, 50 deleted and 80 skipped entries so a large
                // save does not flood the log; the counts logged above are complete.
                foreach (var tuId in writeResult.SavedTuIds.Take(50))
                {
                    EmitLog("写回成功：TU " + tuId + "。");
                }

                foreach (var tuId in writeResult.DeletedTuIds.Take(50))
                {
                    EmitLog("删除成功：TU " + tuId + "。");
                }

                foreach (var skipped in writeResult.SkippedItems.Take(80))
                {
                    EmitLog("写回跳过：TU " + (skipped.TuId ?? string.Empty) +
                        "，原因=" + skipped.Reason +
                        "，详情=" + SanitizeForLog(skipped.ReasonDetail ?? string.Empty) + "。");
                }

                EmitSaveCompleted(tmPath, operations, changedBy, writeResult, null);
            }
            catch (OperationCanceledException)
            {
                EmitLog("写回任务已取消。");
                EmitSaveCompleted(
                    tmPath,
                    operations,
                    changedBy,
                    null,
                    new OperationCanceledException("Save task cancelled."));
            }
            catch (Exception ex)
            {
                EmitLog("写回任务失败：" + SanitizeForLog(ex.Message));
                EmitSaveCompleted(tmPath, operations, changedBy, null, ex);
            }
        }

        /// <summary>
        /// Audits items with at most maxConcurrency requests in flight: a positive override is
        /// clamped to 1..16, otherwise DefaultAuditConcurrency. A success raises FindingReceived
        /// when the service returns a finding, calls itemCompletedCallback, then counts; a failure
        /// is counted and logged but never reported as complete. Cancellation stops new requests,
        /// and the finally block awaits all started ones, so it surfaces only after they end.
        /// </summary>
        private async Task<AuditBatchResult> ExecuteAuditItemsAsync(
            IReadOnlyList<TmCleanerAuditItem> items,
            string scopeName,
            string tmPath,
            TmCleanerApiConfig config,
            CancellationToken token,
            string progressTaskName = null,
            int progressOffset = 0,
            int progressTotal = -1,
            bool logItemLifecycle = true,
            int maxConcurrencyOverride = 0,
            bool emitProgressUpdates = true,
            Action<TmCleanerAuditItem> itemCompletedCallback = null)
        {
            if (items == null || items.Count == 0)
            {
                if (emitProgressUpdates)
                {
                    EmitProgress(progressTaskName ?? scopeName, Math.Max(0, progressOffset), progressTotal > 0 ? progressTotal : 0);
                }
                return new AuditBatchResult();
            }

            var succeeded = 0;
            var failed = 0;
            var total = items.Count;
            var progressName = string.IsNullOrWhiteSpace(progressTaskName) ? scopeName : progressTaskName;
            // A negative progressTotal means this call's item count; 0 or more is used as given,
            // so Full TM passes its overall total, which may still be 0.
            var totalToReport = progressTotal >= 0 ? progressTotal : total;
            var maxConcurrency = maxConcurrencyOverride > 0
                ? Math.Max(1, Math.Min(16, maxConcurrencyOverride))
                : DefaultAuditConcurrency;
            using (var semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency))
            {
                var tasks = new List<Task>();
                try
                {
                    foreach (var item in items)
                    {
                        token.ThrowIfCancellationRequested();
                        WaitIfAuditPaused(token);

                        if (item == null)
                        {
                            continue;
                        }

                        // The slot is taken before Task.Run and released in the worker's finally,
                        // which bounds requests in flight; waiting for a slot honours
                        // cancellation.
                        await semaphore.WaitAsync(token).ConfigureAwait(false);
                        var requestId = Interlocked.Increment(ref _requestCounter);
                        var task = Task.Run(async () =>
                        {
                            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                            try
                            {
                                token.ThrowIfCancellationRequested();
                                WaitIfAuditPaused(token);
                                if (logItemLifecycle)
                                {
                                    EmitLog("正在发送请求 #" + requestId.ToString(CultureInfo.InvariantCulture) + "，内部 TU ID=" + (item.TuId ?? string.Empty) + "。");
                                }

                                Action<string> auditLog = logItemLifecycle ? (Action<string>)EmitLog : _ => { };
                                var finding = await _llmAuditService
                                    .AuditAsync(item, config, tmPath, token, auditLog)
                                    .ConfigureAwait(false);

                                // A result arriving after cancellation is dropped without raising
                                // a finding or marking the TU done.
                                token.ThrowIfCancellationRequested();
                                if (finding != null)
                                {
                                    EmitFinding(finding);
                                }

                                NotifyItemCompleted(itemCompletedCallback, item);

                                var done = Interlocked.Increment(ref succeeded);
                                if (logItemLifecycle)
                                {
                                    EmitLog("请求 #" + requestId.ToString(CultureInfo.InvariantCulture) +
                                        " 返回，判定=" + (finding != null ? "error" : "通过") +
                                        "，耗时 " + stopwatch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s。");
                                }
                                if (emitProgressUpdates)
                                {
                                    EmitProgress(progressName, Math.Max(0, progressOffset) + done, totalToReport);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                var failedCount = Interlocked.Increment(ref failed);
                                // With item logging off, only the 1st, 50th, 100th and so on
                                // failure of this call is logged.
                                if (logItemLifecycle || failedCount == 1 || failedCount % 50 == 0)
                                {
                                    EmitLog("审校请求 " + requestId.ToString(CultureInfo.InvariantCulture) + " 失败，TU " + (item.TuId ?? string.Empty) + " 未计入完成：" + SanitizeForLog(ex.Message) + "。");
                                }
                            }
                            finally
                            {
                                semaphore.Release();
                            }
                        });

                        tasks.Add(task);
                    }
                }
                finally
                {
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                }
            }

            if (logItemLifecycle || failed > 0)
            {
                EmitLog(scopeName + " result=" + (failed > 0 ? (succeeded > 0 ? "partial" : "failed") : "completed") +
                    ": 成功审校 " + succeeded.ToString(CultureInfo.InvariantCulture) +
                    "/" + total.ToString(CultureInfo.InvariantCulture) +
                    " 条，失败 " + failed.ToString(CultureInfo.InvariantCulture) + " 条。");
            }

            return new AuditBatchResult
            {
                Succeeded = succeeded,
                Failed = failed
            };
        }

        /// <summary>
        /// Sends a minimal test request before any audit. On failure it logs, reports 0 of
        /// progressTotal and returns false; cancellation propagates, so the task ends as cancelled
        /// rather than skipped.
        /// </summary>
        private async Task<bool> EnsureLlmConnectivityPreflightAsync(
            TmCleanerApiConfig config,
            string scopeName,
            CancellationToken token,
            int progressTotal)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                EmitLog("LLM 连通性检查：正在用超小请求验证 endpoint/key/model，范围=" + (scopeName ?? string.Empty) + "。");
                var result = await _llmAuditService
                    .TestConnectionAsync(config, token, EmitLog)
                    .ConfigureAwait(false);
                EmitLog("LLM 连通性检查通过：" + SanitizeForLog(result));
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                EmitLog((scopeName ?? "LLM") + " result=skipped；LLM审校未执行：连通性检查失败，已停止本次任务。原因：" + SanitizeForLog(ex.Message));
                EmitProgress(scopeName ?? "LLM审校", 0, Math.Max(0, progressTotal));
                return false;
            }
        }

        private static void NotifyItemCompleted(Action<TmCleanerAuditItem> callback, TmCleanerAuditItem item)
        {
            if (callback == null || item == null)
            {
                return;
            }

            callback(item);
        }

        /// <summary>
        /// Applies the background TU count once it has finished, without blocking. It returns early
        /// when a total is already set or the count is still running or cancelled; a faulted count
        /// is logged and the total stays 0.
        /// </summary>
        private void TryApplyFullTmTotal(Task<int> countTask, ref int totalUnits, int processed)
        {
            if (totalUnits > 0 || countTask == null || !countTask.IsCompleted)
            {
                return;
            }

            if (countTask.IsCanceled)
            {
                return;
            }

            if (countTask.IsFaulted)
            {
                var message = countTask.Exception?.GetBaseException()?.Message ?? "Unknown error.";
                EmitLog("Full TM 总句段数读取失败，将继续只显示已处理数量：" + SanitizeForLog(message));
                return;
            }

            totalUnits = Math.Max(0, countTask.Result);
            EmitProgress("Full TM", processed, totalUnits);
            EmitLog("Full TM 总句段数已读取：" + totalUnits.ToString(CultureInfo.InvariantCulture) + " 条。");
        }

        /// <summary>
        /// Forward iterator with the given page size; each GetTranslationUnits call fills the next
        /// page and advances it.
        /// </summary>
        private static RegularIterator CreateRegularIterator(int pageSize)
        {
            return new RegularIterator(pageSize)
            {
                Forward = true
            };
        }

        /// <summary>
        /// Counts TUs at or after startTuId for the progress total. The fast lookup is tried first;
        /// otherwise the TM is opened and either the library count is used when there is no start
        /// ID, or a page scan counts only IDs at or above the start.
        /// </summary>
        private static int CountTranslationUnits(string tmPath, int startTuId, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(tmPath) || !File.Exists(tmPath))
            {
                return 0;
            }

            int quickCount;
            if (TmCleanerFileBasedTmDuplicateLookup.TryCountTranslationUnitsFromTuId(tmPath, startTuId, out quickCount))
            {
                return quickCount;
            }

            var tm = new FileBasedTranslationMemory(tmPath);
            var direction = ResolveLanguageDirection(tm);
            token.ThrowIfCancellationRequested();
            if (startTuId <= 0)
            {
                return direction.GetTranslationUnitCount();
            }

            return CountTranslationUnits(direction, startTuId, token);
        }

        private static int CountTranslationUnits(ITranslationMemoryLanguageDirection direction, CancellationToken token)
        {
            if (direction == null)
            {
                return 0;
            }

            token.ThrowIfCancellationRequested();
            try
            {
                return direction.GetTranslationUnitCount();
            }
            catch
            {
            }

            var total = 0;
            var iterator = CreateRegularIterator(DefaultPageSize);
            var units = (TranslationUnit[])null;
            do
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    units = direction.GetTranslationUnits(ref iterator);
                }
                catch (Exception ex)
                {
                    LocalLogger.AppendDebugLog("[TmCleaner] TM scan aborted on an invalid translation unit: " + ex.Message);
                    break;
                }
                if (units == null || units.Length == 0)
                {
                    break;
                }
                total += units.Count(x => x != null && x.ResourceId != null);
            }
            while (units.Length >= DefaultPageSize);

            return total;
        }

        /// <summary>
        /// Counts non-null units with an ID at or above startTuId, or all of them when it is 0 or
        /// less. A short page ends the loop, and a read error ends it early with the count so far.
        /// </summary>
        private static int CountTranslationUnits(ITranslationMemoryLanguageDirection direction, int startTuId, CancellationToken token)
        {
            if (direction == null)
            {
                return 0;
            }

            token.ThrowIfCancellationRequested();
            var total = 0;
            var iterator = CreateRegularIterator(DefaultPageSize);
            var units = (TranslationUnit[])null;
            do
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    units = direction.GetTranslationUnits(ref iterator);
                }
                catch (Exception ex)
                {
                    LocalLogger.AppendDebugLog("[TmCleaner] TM scan aborted on an invalid translation unit: " + ex.Message);
                    break;
                }
                if (units == null || units.Length == 0)
                {
                    break;
                }
                total += units.Count(x => x != null && x.ResourceId != null && (startTuId <= 0 || x.ResourceId.Id >= startTuId));
            }
            while (units.Length >= DefaultPageSize);

            return total;
        }

        /// <summary>
        /// Pages 1 to 3 and every 25th page (25, 50, …) log progress; the rest stay quiet.
        /// </summary>
        private static bool ShouldEmitPageProgressLog(int page)
        {
            return page <= 3 || (page % 25) == 0;
        }

        private static string StripQaTags(string text)
        {
            return QACore.RemoveTagMarkers(text ?? string.Empty);
        }

        /// <summary>
        /// Lazily slices items into consecutive lists of batchSize, at least 1: 250 items at 100
        /// give 100, 100 and 50.
        /// </summary>
        private static IEnumerable<IReadOnlyList<TmCleanerAuditItem>> BatchAuditItems(
            IReadOnlyList<TmCleanerAuditItem> items,
            int batchSize)
        {
            if (items == null || items.Count == 0)
            {
                yield break;
            }

            var safeBatchSize = Math.Max(1, batchSize);
            for (var offset = 0; offset < items.Count; offset += safeBatchSize)
            {
                var count = Math.Min(safeBatchSize, items.Count - offset);
                var batch = new List<TmCleanerAuditItem>(count);
                for (var i = 0; i < count; i++)
                {
                    batch.Add(items[offset + i]);
                }
                yield return batch;
            }
        }

        /// <summary>
        /// Highest parsable TU ID in the list; missing or unparsable IDs count as 0, so an
        /// all-invalid list gives 0.
        /// </summary>
        private static int ResolveMaxTuId(IEnumerable<TmCleanerAuditItem> items)
        {
            var max = 0;
            foreach (var item in items ?? new List<TmCleanerAuditItem>())
            {
                var value = ParseTuId(item?.TuId);
                if (value > max)
                {
                    max = value;
                }
            }
            return max;
        }

        /// <summary>
        /// Moves the resume point across the longest run of finished items after it, in list order,
        /// stopping at the first unfinished one. Example: resume-after 100 with items 101, 102, 103
        /// and finished 101 and 103 gives 101; once 102 finishes the result is 103. Items at or
        /// below the current point are passed over, and the value never goes down.
        /// </summary>
        private static int ResolveContiguousResumeAfterTuId(
            IReadOnlyList<TmCleanerAuditItem> orderedItems,
            ISet<string> completedTuKeys,
            int currentResumeAfterTuId)
        {
            var resumeAfterTuId = Math.Max(0, currentResumeAfterTuId);
            if (orderedItems == null || orderedItems.Count == 0 || completedTuKeys == null)
            {
                return resumeAfterTuId;
            }

            foreach (var item in orderedItems)
            {
                if (item == null)
                {
                    continue;
                }

                var tuId = ParseTuId(item.TuId);
                if (tuId <= resumeAfterTuId)
                {
                    continue;
                }

                var key = TmCleanerFullTmAuditCheckpointStore.BuildTuKey(item.TuId, item.TuGuid);
                if (string.IsNullOrWhiteSpace(key) || !completedTuKeys.Contains(key))
                {
                    break;
                }

                resumeAfterTuId = tuId;
            }

            return resumeAfterTuId;
        }

        /// <summary>
        /// Invariant-culture integer parse of the trimmed text; null, invalid or negative input
        /// yields 0.
        /// </summary>
        private static int ParseTuId(string value)
        {
            int tuId;
            if (!int.TryParse(
                    (value ?? string.Empty).Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out tuId))
            {
                return 0;
            }

            return Math.Max(0, tuId);
        }

        /// <summary>
        /// Applies local rules to each item after an initial yield, so the caller gets a task back
        /// before the work starts. Missing GUIDs and field values on findings are filled from the
        /// item, and findings are sent in lists of 50 through EmitFindings. A consistency pass over
        /// the whole list follows. Returns the number of non-null items inspected.
        /// </summary>
        private async Task<int> ExecuteLocalQaAuditAsync(
            IReadOnlyList<TmCleanerAuditItem> items,
            string scopeName,
            CancellationToken token,
            string progressTaskName = null,
            int progressOffset = 0,
            int progressTotal = -1,
            bool logMatches = true)
        {
            if (items == null || items.Count == 0)
            {
                EmitLog("本地规则QA未执行：没有可处理的条目。");
                EmitProgress(scopeName, 0, 0);
                return 0;
            }

            await Task.Yield();

            var processed = 0;
            var matched = 0;
            var total = items.Count;
            var progressName = string.IsNullOrWhiteSpace(progressTaskName) ? scopeName : progressTaskName;
            // A positive total is used as given, 0 stays 0 (unknown), and a negative value means
            // this list's size.
            var totalToReport = progressTotal > 0 ? progressTotal : (progressTotal == 0 ? 0 : total);
            var pendingFindings = new List<TmCleanerFinding>();
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                if (item == null)
                {
                    continue;
                }

                var findings = _localQaService.Inspect(item);
                if (findings != null)
                {
                    foreach (var finding in findings)
                    {
                        if (finding == null)
                        {
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(finding.TuGuid))
                        {
                            finding.TuGuid = item.TuGuid ?? string.Empty;
                        }

                        if (string.IsNullOrWhiteSpace(finding.FieldValuesJson))
                        {
                            finding.FieldValuesJson = item.FieldValuesJson ?? string.Empty;
                        }

                        pendingFindings.Add(finding);
                        matched++;
                        if (pendingFindings.Count >= 50)
                        {
                            EmitFindings(pendingFindings);
                            pendingFindings.Clear();
                        }
                        EmitLog("本地规则命中：TU " + (finding.TuId ?? string.Empty) + "，规则=" + (finding.RuleId ?? string.Empty) + "。");
                    }
                }

                processed++;
                // Progress every 25 items and on the last one.
                if (processed == total || (processed % 25) == 0)
                {
                    EmitProgress(progressName, Math.Max(0, progressOffset) + processed, totalToReport);
                }
            }

            EmitLog(scopeName + " 本地规则QA结束：已处理 " + processed.ToString(CultureInfo.InvariantCulture) +
                "/" + total.ToString(CultureInfo.InvariantCulture) + " 条，命中 " + matched.ToString(CultureInfo.InvariantCulture) + " 条。");

            // The consistency pass sees the full list after the per-item pass; its findings share
            // the same 50-entry buffer.
            var batchFindings = _localQaService.InspectBatchConsistency(items);
            foreach (var finding in batchFindings ?? new List<TmCleanerFinding>())
            {
                token.ThrowIfCancellationRequested();
                if (finding == null)
                {
                    continue;
                }

                pendingFindings.Add(finding);
                matched++;
                if (pendingFindings.Count >= 50)
                {
                    EmitFindings(pendingFindings);
                    pendingFindings.Clear();
                }

                EmitLog("本地规则一致性命中：TU " + (finding.TuId ?? string.Empty) + "，规则 " + (finding.RuleId ?? string.Empty) + "。");
            }

            EmitLog(scopeName + " 本地规则QA含一致性检查：已处理 " + processed.ToString(CultureInfo.InvariantCulture) +
                "/" + total.ToString(CultureInfo.InvariantCulture) + " 条，命中 " + matched.ToString(CultureInfo.InvariantCulture) + " 条。");
            // Sends what is left in the buffer after both passes.
            if (pendingFindings.Count > 0)
            {
                EmitFindings(pendingFindings);
            }

            if (matched == 0)
            {
                EmitLog("本地规则QA未发现问题；如需 Studio 项目级 QA Checker，请在项目文件审校流程中运行 Studio 自带验证器。");
            }

            return processed;
        }

        /// <summary>
        /// Prefers the TM's own language direction, falls back to the first supported pair, and
        /// throws when neither yields one.
        /// </summary>
        private static ITranslationMemoryLanguageDirection ResolveLanguageDirection(FileBasedTranslationMemory tm)
        {
            if (tm.LanguageDirection != null)
            {
                return tm.LanguageDirection;
            }

            if (tm.SupportedLanguageDirections != null && tm.SupportedLanguageDirections.Count > 0)
            {
                var first = tm.SupportedLanguageDirections[0];
                var direction = tm.GetLanguageDirection(first);
                if (direction != null)
                {
                    return direction;
                }
            }

            throw new InvalidOperationException("Unable to resolve TM language direction.");
        }

        /// <summary>
        /// Copies field by field into a new object with string nulls replaced by empty strings; a
        /// null source gives a default change.
        /// </summary>
        private static TmCleanerPendingChange ClonePending(TmCleanerPendingChange source)
        {
            if (source == null)
            {
                return new TmCleanerPendingChange();
            }

            return new TmCleanerPendingChange
            {
                TuId = source.TuId ?? string.Empty,
                TuGuid = source.TuGuid ?? string.Empty,
                Action = source.Action,
                Source = source.Source ?? string.Empty,
                Target = source.Target ?? string.Empty,
                OriginalSource = source.OriginalSource ?? string.Empty,
                OriginalTarget = source.OriginalTarget ?? string.Empty,
                FieldValuesJson = source.FieldValuesJson ?? string.Empty,
                FindingKey = source.FindingKey ?? string.Empty,
                Reason = source.Reason ?? string.Empty,
                CreatedAtUtc = source.CreatedAtUtc,
                ReviewStatus = source.ReviewStatus,
                ReviewerId = source.ReviewerId ?? string.Empty,
                ReviewedAtUtc = source.ReviewedAtUtc,
                ApprovedBy = source.ApprovedBy ?? string.Empty,
                ApprovedAtUtc = source.ApprovedAtUtc,
                SessionId = source.SessionId ?? string.Empty,
                ReportId = source.ReportId ?? string.Empty
            };
        }

        /// <summary>
        /// Blocks while the gate is reset and throws OperationCanceledException if the token is
        /// cancelled while waiting; the wait is synchronous, so a pause holds the calling thread.
        /// </summary>
        private void WaitIfAuditPaused(CancellationToken token)
        {
            _auditPauseGate.Wait(token);
        }

        private void EmitCurrentTaskState()
        {
            bool currentRunning;
            string currentName;
            TmCleanerTaskKind currentKind;
            lock (_syncRoot)
            {
                currentRunning = _isRunning;
                currentName = _activeTaskName;
                currentKind = _activeTaskKind;
            }

            EmitTaskState(currentRunning, currentName, currentKind);
        }

        /// <summary>
        /// Queue length and paused flag are read under the lock; paused is reported only for LLM
        /// tasks.
        /// </summary>
        private void EmitTaskState(bool isRunning, string taskName, TmCleanerTaskKind kind)
        {
            var queuedCount = 0;
            var isPaused = false;
            lock (_syncRoot)
            {
                queuedCount = _queue.Count;
                isPaused = _isAuditPaused && kind == TmCleanerTaskKind.LlmAudit;
            }

            var handler = TaskStateChanged;
            if (handler != null)
            {
                handler(this, new TmCleanerTaskStateEventArgs(isRunning, taskName, queuedCount, kind, isPaused));
            }
        }

        private void EmitSaveCompleted(
            string tmPath,
            IReadOnlyList<TmCleanerPendingChange> operations,
            string changedBy,
            TmCleanerTmWriteResult result,
            Exception error)
        {
            var handler = SaveCompleted;
            if (handler != null)
            {
                handler(this, new TmCleanerSaveCompletedEventArgs(
                    tmPath,
                    operations,
                    changedBy,
                    result,
                    error));
            }
        }

        private void EmitFinding(TmCleanerFinding finding)
        {
            var handler = FindingReceived;
            if (handler != null)
            {
                handler(this, new TmCleanerFindingEventArgs(finding));
            }
        }

        /// <summary>
        /// Lists go to FindingsReceived when it has a subscriber; otherwise each finding is raised
        /// on its own, so a listener of only FindingReceived still gets local QA results.
        /// </summary>
        private void EmitFindings(IEnumerable<TmCleanerFinding> findings)
        {
            var safeFindings = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).ToList();
            if (safeFindings.Count == 0)
            {
                return;
            }

            var handler = FindingsReceived;
            if (handler != null)
            {
                handler(this, new TmCleanerFindingsEventArgs(safeFindings));
                return;
            }

            foreach (var finding in safeFindings)
            {
                EmitFinding(finding);
            }
        }

        private void EmitProgress(string taskName, int completed, int total)
        {
            var handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new TmCleanerProgressEventArgs(taskName, completed, total));
            }
        }

        /// <summary>
        /// Filtered messages return before the visible-log time is stamped, so suppressed output
        /// does not keep the heartbeat quiet. Every message that passes is masked by
        /// SanitizeForLog.
        /// </summary>
        private void EmitLog(string message)
        {
            if (ShouldSuppressVerboseLocalQaLog(message))
            {
                return;
            }

            if (ShouldSuppressVerboseFullTmLog(message))
            {
                return;
            }

            var handler = LogReceived;
            Interlocked.Exchange(ref _lastVisibleLogUtcTicks, DateTime.UtcNow.Ticks);
            if (handler != null)
            {
                handler(this, new TmCleanerLogEventArgs(SanitizeForLog(message ?? string.Empty)));
            }
        }

        /// <summary>
        /// While a local QA task is active, any message containing "TU" in any letter case is
        /// dropped.
        /// </summary>
        private bool ShouldSuppressVerboseLocalQaLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || message.IndexOf("TU", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            lock (_syncRoot)
            {
                return _activeTaskKind == TmCleanerTaskKind.LocalQa;
            }
        }

        /// <summary>
        /// During a task whose name contains "Full TM", messages containing '#' are thinned to
        /// every 50th: counts 1 to 49 are dropped, 50 is shown, and so on.
        /// </summary>
        private bool ShouldSuppressVerboseFullTmLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || message.IndexOf('#') < 0)
            {
                return false;
            }

            var activeTaskName = string.Empty;
            lock (_syncRoot)
            {
                activeTaskName = _activeTaskName ?? string.Empty;
            }

            if (activeTaskName.IndexOf("Full TM", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            return (Interlocked.Increment(ref _fullTmVerboseLogCounter) % 50) != 0;
        }

        /// <summary>
        /// Example: "Bearer xyz" becomes "Bearer ***", and "api_key=xyz;" becomes "api_key=***;".
        /// </summary>
        private static string SanitizeForLog(string message)
        {
            var safe = message ?? string.Empty;
            safe = BearerTokenRegex.Replace(safe, "$1***");
            safe = ApiKeyPairRegex.Replace(safe, "$1***");
            return safe;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(TmCleanerTaskCoordinator));
            }
        }

        /// <summary>
        /// Per-call tallies from ExecuteAuditItemsAsync; null items are in neither count.
        /// </summary>
        private sealed class AuditBatchResult
        {
            public int Succeeded { get; set; }

            public int Failed { get; set; }

            public int Attempted
            {
                get { return Succeeded + Failed; }
            }
        }

        /// <summary>
        /// Queue entry whose values are fixed at construction; ResumeWork is what an interruption
        /// re-queues.
        /// </summary>
        private sealed class QueuedTask
        {
            public QueuedTask(
                string name,
                TmCleanerTaskKind kind,
                Func<CancellationToken, Task> work,
                bool isFullTm,
                Func<CancellationToken, Task> resumeWork = null)
            {
                Name = name ?? string.Empty;
                Kind = kind;
                Work = work;
                IsFullTm = isFullTm;
                ResumeWork = resumeWork;
            }

            public string Name { get; private set; }

            public TmCleanerTaskKind Kind { get; private set; }

            public Func<CancellationToken, Task> Work { get; private set; }

            public bool IsFullTm { get; private set; }

            public Func<CancellationToken, Task> ResumeWork { get; private set; }
        }

        /// <summary>
        /// Default values mean start at the first TU with no checkpoint and nothing counted yet.
        /// </summary>
        private sealed class FullTmStartPlan
        {
            public bool UsesCheckpoint { get; set; }

            public int InitialProcessedCount { get; set; }

            public int StartTuId { get; set; }

            public int ResumeAfterTuId { get; set; }

            public HashSet<string> CompletedTuKeys { get; set; }
        }
    }
}
