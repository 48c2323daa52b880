/*
 * Reviews the pending save list and rule-precheck findings, either locally or by queuing LLM
 * audits. Local QA of the pending list runs synchronously: each non-delete item is inspected on
 * its own, then all of them are checked together for consistency, and the results are written to
 * the finding store. The LLM paths do not wait for results. They turn pending items or grouped
 * findings into TmCleanerAuditItem records, set the in-progress flags and hand the batch to the
 * task coordinator. For rule findings, the findings are loaded on a background task and audit
 * creation is marshalled back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi.Interfaces;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI;

public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
{
    /// <summary>
    /// Each pending item ends in Passed or Failed. Delete actions pass without any text check. A
    /// later batch-consistency failure overwrites the per-item verdict, so an item can go from
    /// Passed to Failed within the same run.
    /// </summary>
    private void ReviewPendingWithLocalQa()
    {
        var pendingItems = EnsurePendingService().ListPending().Where(x => x is not null).ToList();
        if (pendingItems.Count == 0)
        {
            _statusLabel.Text = "保存清单为空，无法复查。";
            return;
        }

        var allFindings = new List<TmCleanerFinding>();
        // Cultures are resolved once and applied to every audit item, so all items are judged
        // against the TM's current language pair.
        var currentCultures = ResolveCurrentTmCultures(null);
        foreach (var pending in pendingItems)
        {
            if (pending.Action == TmCleanerPendingAction.Delete)
            {
                SetPendingReviewState(pending, TmCleanerPendingReviewState.Passed, "删除操作无需译文 QA，保存前请确认确实要删除该 TU。");
                continue;
            }

            // The item is shown as Checking before inspection starts, and a verdict replaces that
            // state before the loop moves on.
            SetPendingReviewState(pending, TmCleanerPendingReviewState.Checking, string.Empty);
            // The edited text wins over the original. For example, Source null and OriginalSource
            // "abc" projects "abc", and both null projects an empty string.
            var sourceProjection = TmCleanerSegmentProjectionService.ProjectNativeText(pending.Source ?? pending.OriginalSource ?? string.Empty);
            var targetProjection = TmCleanerSegmentProjectionService.ProjectNativeText(pending.Target ?? pending.OriginalTarget ?? string.Empty);
            // The projection supplies three views of each side (review text, native text with
            // tags, plain text) plus the tag context. The native text also feeds tag-marker
            // extraction, so source and target tags can be compared.
            var findings = EnsureLocalQaService().Inspect(new TmCleanerAuditItem
            {
                TuId = pending.TuId ?? string.Empty,
                TuGuid = pending.TuGuid ?? string.Empty,
                TmPath = _context?.TmPath ?? string.Empty,
                Source = sourceProjection.ReviewText,
                Target = targetProjection.ReviewText,
                SourceRawText = sourceProjection.NativeText,
                TargetRawText = targetProjection.NativeText,
                SourcePlainText = sourceProjection.PlainText,
                TargetPlainText = targetProjection.PlainText,
                SourceCulture = currentCultures.SourceCulture,
                TargetCulture = currentCultures.TargetCulture,
                FieldValuesJson = pending.FieldValuesJson ?? string.Empty,
                SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                SourceTagContextJson = sourceProjection.TagContextJson,
                TargetTagContextJson = targetProjection.TagContextJson,
                TagProjectionSchemaVersion = 1
            });
            // A null result is treated the same as an empty list, meaning the item passes.
            if (findings == null || findings.Count == 0)
            {
                SetPendingReviewState(pending, TmCleanerPendingReviewState.Passed, "本地 QA 未发现问题。");
            }
            else
            {
                foreach (var finding in findings)
                {
                    // Findings that come back without a TU GUID take the pending item's GUID so
                    // they can be matched to the right TU when stored.
                    if (string.IsNullOrWhiteSpace(finding.TuGuid))
                    {
                        finding.TuGuid = pending.TuGuid ?? string.Empty;
                    }
                }
                allFindings.AddRange(findings);
                SetPendingReviewState(pending, TmCleanerPendingReviewState.Failed, "本地 QA 发现 " + findings.Count.ToString(CultureInfo.InvariantCulture) + " 个问题。");
            }
        }

        // The items are rebuilt for a second, cross-item pass over all non-delete entries. The
        // batch check needs the whole set at once, not one item at a time.
        var auditItems = pendingItems
            .Where(x => x is not null && x.Action != TmCleanerPendingAction.Delete)
            .Select(x =>
            {
                var sourceProjection = TmCleanerSegmentProjectionService.ProjectNativeText(x.Source ?? x.OriginalSource ?? string.Empty);
                var targetProjection = TmCleanerSegmentProjectionService.ProjectNativeText(x.Target ?? x.OriginalTarget ?? string.Empty);
                return new TmCleanerAuditItem
                {
                    TuId = x.TuId ?? string.Empty,
                    TuGuid = x.TuGuid ?? string.Empty,
                    TmPath = _context?.TmPath ?? string.Empty,
                    Source = sourceProjection.ReviewText,
                    Target = targetProjection.ReviewText,
                    SourceRawText = sourceProjection.NativeText,
                    TargetRawText = targetProjection.NativeText,
                    SourcePlainText = sourceProjection.PlainText,
                    TargetPlainText = targetProjection.PlainText,
                    SourceCulture = currentCultures.SourceCulture,
                    TargetCulture = currentCultures.TargetCulture,
                    FieldValuesJson = x.FieldValuesJson ?? string.Empty,
                    SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                    TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                    SourceTagContextJson = sourceProjection.TagContextJson,
                    TargetTagContextJson = targetProjection.TagContextJson,
                    TagProjectionSchemaVersion = 1
                };
            })
            .ToList();
        var batchFindings = EnsureLocalQaService().InspectBatchConsistency(auditItems);
        if (batchFindings != null && batchFindings.Count > 0)
        {
            allFindings.AddRange(batchFindings);
            // Matching uses TuId only, ignoring case. Findings with a blank TuId are excluded, so
            // a pending item with a null TuId (looked up as "") never matches. Example: a batch
            // finding for TuId "A12" fails a pending item whose TuId is "a12".
            var involvedTuIds = new HashSet<string>(
                batchFindings
                    .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.TuId))
                    .Select(x => x.TuId),
                StringComparer.OrdinalIgnoreCase);
            foreach (var pending in pendingItems)
            {
                if (pending is null)
                {
                    continue;
                }

                if (involvedTuIds.Contains(pending.TuId ?? string.Empty))
                {
                    // This overwrites whatever verdict the first loop gave the item.
                    SetPendingReviewState(pending, TmCleanerPendingReviewState.Failed, "本地 QA 发现一句多译/多句一译一致性问题。");
                }
            }
        }

        // The finding store and its list are touched only when something was found. The pending
        // list is refreshed in every case so the new states show.
        if (allFindings.Count > 0)
        {
            EnsureFindingService().UpsertFindings(allFindings);
            RefreshFindingList();
        }

        RefreshPendingList();
        _statusLabel.Text = allFindings.Count == 0
            ? "保存清单本地复查通过。绿色项可保存到 TM。"
            : "保存清单本地复查发现问题。红色项需确认误报或继续修改。";
        _monitorConsole.AppendLog("保存清单本地复查完成：发现 " + allFindings.Count.ToString(CultureInfo.InvariantCulture) + " 个问题。");
    }

    /// <summary>
    /// Validates the pending list and the TM path, marks each text edit as Checking, and queues one
    /// scope audit for all of them. It returns without waiting for results.
    /// </summary>
    private void ReviewPendingWithLlm()
    {
        var pendingItems = EnsurePendingService().ListPending().Where(x => x is not null).ToList();
        if (pendingItems.Count == 0)
        {
            _statusLabel.Text = "保存清单为空，无法复查。";
            return;
        }

        // Unlike the local review, the LLM audit needs a TM path to pass to the task coordinator.
        if (_context is null || string.IsNullOrWhiteSpace(_context.TmPath))
        {
            _statusLabel.Text = "当前 TM 路径不可用，无法执行 LLM 复查。";
            return;
        }

        var auditItems = new List<TmCleanerAuditItem>();
        var currentCultures = ResolveCurrentTmCultures(null);
        // The key set is rebuilt from scratch, one key per queued item made from TuId, TuGuid and
        // action. Only items from this submission are tracked as in progress.
        _pendingReviewKeysInProgress.Clear();
        foreach (var pending in pendingItems)
        {
            if (pending.Action == TmCleanerPendingAction.Delete)
            {
                SetPendingReviewState(pending, TmCleanerPendingReviewState.Passed, "删除操作无需 LLM 译文复查，保存前请确认确实要删除该 TU。");
                continue;
            }

            SetPendingReviewState(pending, TmCleanerPendingReviewState.Checking, string.Empty);
            _pendingReviewKeysInProgress.Add(BuildOperationKey(pending.TuId, pending.TuGuid, pending.Action));
            var sourceProjection = TmCleanerSegmentProjectionService.ProjectNativeText(pending.Source ?? pending.OriginalSource ?? string.Empty);
            var targetProjection = TmCleanerSegmentProjectionService.ProjectNativeText(pending.Target ?? pending.OriginalTarget ?? string.Empty);
            auditItems.Add(new TmCleanerAuditItem
            {
                TuId = pending.TuId ?? string.Empty,
                TuGuid = pending.TuGuid ?? string.Empty,
                TmPath = _context?.TmPath ?? string.Empty,
                Source = sourceProjection.ReviewText,
                Target = targetProjection.ReviewText,
                SourceRawText = sourceProjection.NativeText,
                TargetRawText = targetProjection.NativeText,
                SourcePlainText = sourceProjection.PlainText,
                TargetPlainText = targetProjection.PlainText,
                SourceCulture = currentCultures.SourceCulture,
                TargetCulture = currentCultures.TargetCulture,
                SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                SourceTagContextJson = sourceProjection.TagContextJson,
                TargetTagContextJson = targetProjection.TagContextJson,
                TagProjectionSchemaVersion = 1
            });
        }

        // The list is refreshed before the early return, so the Passed and Checking states set
        // above are shown even when nothing gets queued.
        RefreshPendingList();
        // When the list holds only deletions, no audit is queued and the in-progress flags stay
        // unchanged.
        if (auditItems.Count == 0)
        {
            _statusLabel.Text = "保存清单中没有需要 LLM 复查的译文修改。";
            return;
        }

        // The flags are set before enqueueing. The task-started flag begins false because the
        // coordinator has only received the work at this point.
        _isPendingLlmReviewInProgress = true;
        _pendingLlmReviewTaskStarted = false;
        EnsureTaskCoordinator().EnqueueScopeAudit(auditItems, "保存清单复查", _context.TmPath);
        _statusLabel.Text = "已提交保存清单 LLM 复查。复查期间可继续查看问题列表。";
    }

    /// <summary>
    /// Rejects a second run while one is active, reads the filters on the UI thread, loads matching
    /// rule findings on a background task, and then returns to the UI thread to build and queue the
    /// audit.
    /// </summary>
    private void ReviewLocalQaFindingsWithLlm()
    {
        if (_context is null || string.IsNullOrWhiteSpace(_context.TmPath))
        {
            _statusLabel.Text = L("当前 TM 路径不可用，无法执行 AI 复核规则结果。", "The current TM path is unavailable; AI rule-finding review cannot run.");
            return;
        }

        if (_isLocalQaLlmReviewInProgress)
        {
            _statusLabel.Text = L("AI 复核规则结果已在进行中。", "AI rule-finding review is already running.");
            return;
        }

        // The flag is raised synchronously, before the background work starts, so a quick second
        // click hits the check above.
        _isLocalQaLlmReviewInProgress = true;
        _localQaLlmReviewTaskStarted = false;
        _statusLabel.Text = L("正在准备 AI 复核规则结果的输入，请稍候。", "Preparing inputs for AI rule-finding review. Please wait.");
        // Filter and sort values are read from the WinForms controls here, because the controls
        // must not be read from the background task.
        var categoryFilter = GetFilterValue(_findingCategoryFilter);
        var severityFilter = GetFilterValue(_findingSeverityFilter);
        var sortMode = GetFilterValue(_findingSortBox);
        // The finding service is obtained on the UI thread before the task starts. Only the call's
        // side effect matters, so its result is discarded.
        _ = EnsureFindingService();

        // The task is not awaited. All errors are caught inside it and reported through the status
        // label.
        _ = Task.Run(() =>
        {
            try
            {
                var localQaFindings = LoadLocalQaFindingsForReview(categoryFilter, severityFilter, sortMode);
                // Once the control is disposed, there is nothing left to post results to.
                if (IsDisposed)
                {
                    return;
                }

                // StartLocalQaReviewAudit touches labels and shared fields, so it must run on the
                // UI thread. BeginInvoke queues it there without blocking the task.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => StartLocalQaReviewAudit(localQaFindings)));
                }
                else
                {
                    StartLocalQaReviewAudit(localQaFindings);
                }
            }
            catch (Exception ex)
            {
                // Both flags are cleared on failure, so the user can start the review again.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() =>
                    {
                        _isLocalQaLlmReviewInProgress = false;
                        _localQaLlmReviewTaskStarted = false;
                        _statusLabel.Text = L("AI 复核规则结果失败：", "AI rule-finding review failed: ") + ex.Message;
                    }));
                }
                else
                {
                    _isLocalQaLlmReviewInProgress = false;
                    _localQaLlmReviewTaskStarted = false;
                    _statusLabel.Text = L("AI 复核规则结果失败：", "AI rule-finding review failed: ") + ex.Message;
                }
            }
        });
    }

    /// <summary>
    /// Groups findings by TU and text into one audit item per group, carrying the group's findings
    /// as a JSON payload in review mode. It then marks the findings as under AI review and queues
    /// the audit.
    /// </summary>
    private void StartLocalQaReviewAudit(IReadOnlyList<TmCleanerFinding> findings)
    {
        // Checked again because the BeginInvoke callback can run after the control was disposed.
        if (IsDisposed)
        {
            return;
        }

        var sourceFindings = (findings ?? new List<TmCleanerFinding>())
            .Where(x => x is not null)
            .ToList();
        var currentCultures = ResolveCurrentTmCultures(null);
        // Findings for the same TU and the same source and target text collapse into one item. For
        // example, three findings on one segment produce one audit item whose payload lists all
        // three.
        var auditItems = sourceFindings
            .GroupBy(x => BuildFindingReviewGroupKey(x), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // All members of a group share TuId, TuGuid and text hashes, so the first finding
                // supplies the texts for the whole group.
                var firstFinding = group.First();
                var sourceProjection = TmCleanerSegmentProjectionService.ProjectNativeText(firstFinding.Source ?? string.Empty);
                var targetProjection = TmCleanerSegmentProjectionService.ProjectNativeText(firstFinding.Target ?? string.Empty);
                return new TmCleanerAuditItem
                {
                    TuId = firstFinding.TuId ?? string.Empty,
                    TuGuid = firstFinding.TuGuid ?? string.Empty,
                    TmPath = _context?.TmPath ?? string.Empty,
                    Source = sourceProjection.ReviewText,
                    Target = targetProjection.ReviewText,
                    SourceRawText = sourceProjection.NativeText,
                    TargetRawText = targetProjection.NativeText,
                    SourcePlainText = sourceProjection.PlainText,
                    TargetPlainText = targetProjection.PlainText,
                    SourceCulture = currentCultures.SourceCulture,
                    TargetCulture = currentCultures.TargetCulture,
                    FieldValuesJson = firstFinding.FieldValuesJson ?? string.Empty,
                    SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                    TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                    SourceTagContextJson = sourceProjection.TagContextJson,
                    TargetTagContextJson = targetProjection.TagContextJson,
                    TagProjectionSchemaVersion = 1,
                    LocalQaFindingsJson = BuildLocalQaReviewPayload(group),
                    LocalQaReviewMode = true
                };
            })
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.LocalQaFindingsJson))
            .ToList();

        // With nothing to send, the flags are reset here, because no audit will later complete to
        // clear them. The message tells an empty filter result apart from findings that had no
        // usable content.
        if (auditItems.Count == 0)
        {
            _isLocalQaLlmReviewInProgress = false;
            _localQaLlmReviewTaskStarted = false;
            _statusLabel.Text = sourceFindings.Count == 0
                ? L("当前筛选条件下没有待 AI 复核的规则预筛问题。", "There are no rule-precheck findings to send for AI review under the current filters.")
                : L("规则预筛问题缺少可复核内容。", "Rule-precheck findings do not contain reviewable content.");
            return;
        }

        // The findings are marked before enqueueing, so the list already shows them as under
        // review when the audit starts.
        MarkLocalQaFindingsAsAiReviewing(sourceFindings);
        EnsureTaskCoordinator().EnqueueScopeAudit(auditItems, "AI复核规则结果", _context!.TmPath);
        _statusLabel.Text = L("已提交 AI 复核规则结果：复核期间可继续人工处理；AI 确认的真错会保留给人工检查，明确误报会自动进入学习库。TU 数=", "AI rule-finding review submitted. Manual actions remain available; confirmed issues stay for human review, and clear false positives go to the learning store. TU count=")
            + auditItems.Count.ToString(CultureInfo.InvariantCulture)
            + L("，问题数=", ", finding count=")
            + sourceFindings.Count.ToString(CultureInfo.InvariantCulture) + "。";
    }

    /// <summary>
    /// Only open findings whose Origin is "LocalQA" (any case) are marked. They are cloned first,
    /// and the clones are stored, cached and refreshed, while the list passed in is left as it was.
    /// </summary>
    private void MarkLocalQaFindingsAsAiReviewing(IReadOnlyList<TmCleanerFinding> findings)
    {
        var reviewSourceFindings = (findings ?? new List<TmCleanerFinding>())
            .Where(x => x is not null && x.Status == TmCleanerFindingStatus.Open && string.Equals(x.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase))
            .Select(CloneFindingForUi)
            .ToList();
        if (reviewSourceFindings.Count == 0)
        {
            return;
        }

        foreach (var finding in reviewSourceFindings)
        {
            // Deferred keeps the finding open for manual action while the AI review runs.
            finding.ReviewStatus = TmCleanerReviewStatus.Deferred;
            // The existing summary first goes through RemoveAiLocalQaStatusMessage, and the
            // in-progress note is appended to what that returns.
            finding.AnalysisSummary = AppendReviewMessage(
                RemoveAiLocalQaStatusMessage(finding.AnalysisSummary),
                L("AI 正在复核该规则预筛结果；复核期间仍可人工采用建议、忽略误报或标记已处理。", "AI is reviewing this rule-precheck finding; manual review actions remain available while it runs."));
        }

        EnsureFindingService().UpsertFindings(reviewSourceFindings);
        UpdateOpenFindingCache(reviewSourceFindings);
        RequestFindingRefresh(false);
    }

    /// <summary>
    /// Builds "TuId|TuGuid|sourceHash|targetHash", with null parts treated as empty. For example,
    /// TuId "7", TuGuid "g1" and texts "a" and "b" give "7|g1|" followed by the two hash values.
    /// The string hashes only need to match within one process, because the keys are used only
    /// during a single grouping call.
    /// </summary>
    private static string BuildFindingReviewGroupKey(TmCleanerFinding finding)
    {
        if (finding is null)
        {
            return string.Empty;
        }

        return (finding.TuId ?? string.Empty)
            + "|"
            + (finding.TuGuid ?? string.Empty)
            + "|"
            + (finding.Source ?? string.Empty).GetHashCode().ToString(CultureInfo.InvariantCulture)
            + "|"
            + (finding.Target ?? string.Empty).GetHashCode().ToString(CultureInfo.InvariantCulture);
    }
}
