/*
 * Keeps a UI-side cache of open TM cleaner findings and rebuilds the drop-downs that filter and
 * sort them. Incoming findings are deep-copied with every null string turned into an empty one,
 * then merged under _findingCacheSyncRoot into either the live open-finding cache or the
 * pending-update list, depending on whether the cache is marked loaded. The merge matches entries
 * by finding key, ignoring case: open findings that are not hidden for the session replace or
 * append an entry, and every other finding removes its entry. Each filter rebuild keeps the
 * previous selection by key when that key is still offered, and otherwise falls back to the first
 * entry. _isRefreshingFindingFilters guards the rebuilds against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi.Interfaces;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
#nullable disable
namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI {
  public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl, IDisposable {
    /// <summary>
    /// Findings are cloned before the lock is taken, so the lock covers only the merge. While the
    /// cache is not marked loaded, the clones are merged into the pending list instead of the live
    /// cache.
    /// </summary>
    private void UpdateOpenFindingCache(IEnumerable<TmCleanerFinding> findings) {
      // Null input becomes an empty sequence and null elements are dropped. Because every clone is
      // a new object, the cache shares no finding, evidence item or span object with the caller.
      List<TmCleanerFinding> clones = (findings ?? Enumerable.Empty<TmCleanerFinding>())
        .Where(x => x != null)
        .Select(new Func<TmCleanerFinding, TmCleanerFinding>(CloneFindingForUi))
        .ToList();
      lock (this._findingCacheSyncRoot) {
        this.MergeOpenFindingCacheNoLock(this._findingCacheLoaded ? this._openFindingCache : this._pendingOpenFindingCacheUpdates, clones);
      }
    }

    /// <summary>
    /// Expects the caller to hold _findingCacheSyncRoot, as UpdateOpenFindingCache does. A null
    /// target makes the merge a no-op.
    /// </summary>
    private void MergeOpenFindingCacheNoLock(List<TmCleanerFinding> target, IEnumerable<TmCleanerFinding> findings) {
      if (target == null)
        return;
      foreach (TmCleanerFinding finding in findings ?? Enumerable.Empty<TmCleanerFinding>())
      {
        if (finding != null)
        {
          string key = finding.FindingKey ?? string.Empty;
          // A blank or whitespace key gives index -1, so such findings are never matched. Open
          // ones are always appended, which can leave duplicates, and non-open ones remove
          // nothing. Only the first case-insensitive match is used: with target keys ["a", "B"],
          // key "b" gives index 1.
          int index = string.IsNullOrWhiteSpace(key) ? -1 : target.FindIndex(x => string.Equals(x.FindingKey ?? string.Empty, key, StringComparison.OrdinalIgnoreCase));
          // A finding that is no longer open, or is hidden for this session, drops its cached
          // entry. If it was never cached, nothing happens.
          if (finding.Status != TmCleanerFindingStatus.Open || this.IsSessionHiddenFinding(finding))
          {
            if (index >= 0)
              target.RemoveAt(index);
          }
          else if (index >= 0)
            target[index] = finding;
          else
            target.Add(finding);
        }
      }
    }

    /// <summary>
    /// After this call the cache counts as not loaded. Later updates collect in the pending list,
    /// and RefreshCurrentFindingIssueFilterChoice does nothing until the loaded flag is set again.
    /// </summary>
    private void InvalidateFindingCache() {
      lock (this._findingCacheSyncRoot) {
        this._findingCacheLoaded = false;
        this._findingCachePartial = false;
        this._openFindingCache.Clear();
        this._pendingOpenFindingCacheUpdates.Clear();
      }
    }

    /// <summary>
    /// Unlike InvalidateFindingCache, this marks the cache loaded but empty. Pending updates are
    /// discarded, and later updates merge straight into the live cache.
    /// </summary>
    private void ResetFindingCacheToEmpty() {
      lock (this._findingCacheSyncRoot) {
        this._openFindingCache.Clear();
        this._pendingOpenFindingCacheUpdates.Clear();
        this._findingCacheLoaded = true;
        this._findingCachePartial = false;
      }
    }

    /// <summary>
    /// A null source yields a default finding, although UpdateOpenFindingCache removes nulls before
    /// calling this. Value-type fields are copied as they are, and the evidence and span lists are
    /// rebuilt as new objects by the two helpers below.
    /// </summary>
    private static TmCleanerFinding CloneFindingForUi(TmCleanerFinding source) {
      if (source == null)
        return new TmCleanerFinding();
      return new TmCleanerFinding() { FindingKey = source.FindingKey ?? string.Empty, TuId = source.TuId ?? string.Empty, TuGuid = source.TuGuid ?? string.Empty, Origin = source.Origin ?? string.Empty, Severity = source.Severity, RuleId = source.RuleId ?? string.Empty, Category = source.Category ?? string.Empty, AnalysisSummary = source.AnalysisSummary ?? string.Empty, Source = source.Source ?? string.Empty, Target = source.Target ?? string.Empty, SourceCulture = source.SourceCulture ?? string.Empty, TargetCulture = source.TargetCulture ?? string.Empty, Reason = source.Reason ?? string.Empty, Suggestion = source.Suggestion ?? string.Empty, Evidence = source.Evidence ?? string.Empty, EvidenceItems = TmCleanerTmViewPartControl.CloneEvidenceItemsForUi(source.EvidenceItems), HighlightSpans = TmCleanerTmViewPartControl.CloneHighlightSpansForUi(source.HighlightSpans), FieldValuesJson = source.FieldValuesJson ?? string.Empty, CreatedAtUtc = source.CreatedAtUtc, Status = source.Status, ReviewStatus = source.ReviewStatus, ReviewerId = source.ReviewerId ?? string.Empty, ReviewedAtUtc = source.ReviewedAtUtc, ApprovedBy = source.ApprovedBy ?? string.Empty, ApprovedAtUtc = source.ApprovedAtUtc, SessionId = source.SessionId ?? string.Empty, ReportId = source.ReportId ?? string.Empty, IssueSignature = source.IssueSignature ?? string.Empty, IssueClusterLabel = source.IssueClusterLabel ?? string.Empty, EvidenceKey = source.EvidenceKey ?? string.Empty };
    }

    /// <summary>
    /// Null input gives an empty list and null items are skipped. Each item is a new object, and
    /// its null strings become empty.
    /// </summary>
    private static List<TmCleanerEvidenceItem> CloneEvidenceItemsForUi(IEnumerable<TmCleanerEvidenceItem> source) {
      return (source ?? Enumerable.Empty<TmCleanerEvidenceItem>()).Where(x => x != null).Select(x => new TmCleanerEvidenceItem() { EvidenceId = x.EvidenceId ?? string.Empty, Description = x.Description ?? string.Empty, SourceToken = x.SourceToken ?? string.Empty, TargetToken = x.TargetToken ?? string.Empty }).ToList();
    }

    /// <summary>
    /// Side, Start, Length and Role are copied unchanged. Only EvidenceId is null-coalesced.
    /// </summary>
    private static List<TmCleanerFindingSpan> CloneHighlightSpansForUi(IEnumerable<TmCleanerFindingSpan> source) {
      return (source ?? Enumerable.Empty<TmCleanerFindingSpan>()).Where(x => x != null).Select(x => new TmCleanerFindingSpan() { Side = x.Side, Start = x.Start, Length = x.Length, Role = x.Role, EvidenceId = x.EvidenceId ?? string.Empty }).ToList();
    }

    /// <summary>
    /// The flag makes a call that arrives during a rebuild return at once, and the finally block
    /// clears it even if a rebuild throws. The sort box is rebuilt last and does not depend on the
    /// findings.
    /// </summary>
    private void RefreshFindingFilterChoices(IReadOnlyList<TmCleanerFinding> openFindings) {
      if (this._isRefreshingFindingFilters)
        return;
      this._isRefreshingFindingFilters = true;
      try {
        this.RefreshFindingCategoryFilter(openFindings);
        this.RefreshFindingOriginFilter(openFindings);
        this.RefreshFindingIssueFilter(openFindings);
        this.RefreshFindingSeverityFilter(openFindings);
        this.RefreshFindingReviewFilter(openFindings);
        this.RefreshFindingSortChoices();
      }
      finally {
        this._isRefreshingFindingFilters = false;
      }
    }

    /// <summary>
    /// Rebuilds only the issue box, and only when a specific issue filter is active and the
    /// selected finding has a different, non-blank signature. Example: the filter is on signature X
    /// and the user selects a finding with signature Y. The box is rebuilt so that "Same as
    /// selected" points to Y, and X stays selected only if its group still qualifies; otherwise the
    /// selection falls back to All.
    /// </summary>
    private void RefreshCurrentFindingIssueFilterChoice() {
      if (this._isRefreshingFindingFilters || !this._findingCacheLoaded)
        return;
      string currentValue = this.GetFilterValue(this._findingIssueFilter);
      if (string.IsNullOrWhiteSpace(currentValue) || string.Equals(currentValue, "All", StringComparison.OrdinalIgnoreCase))
        return;
      TmCleanerFinding selected = this.GetSelectedFinding();
      if (selected == null)
        return;
      string selectedSignature = TmCleanerTmViewPartControl.GetFindingIssueSignature(selected).Signature;
      if (string.IsNullOrWhiteSpace(selectedSignature) || string.Equals(currentValue, selectedSignature, StringComparison.OrdinalIgnoreCase))
        return;
      this._isRefreshingFindingFilters = true;
      try {
        // The flag is set around this call so that a nested full refresh started while the box
        // changes returns early.
        this.RefreshFindingIssueFilter(this.GetOpenFindingSnapshot());
      }
      finally {
        this._isRefreshingFindingFilters = false;
      }
    }

    private static bool HasReviewBucket(IReadOnlyList<TmCleanerFinding> openFindings, TmCleanerTmViewPartControl.FindingReviewBucket bucket) {
      // A null list counts as empty, so the result is false.
      return (openFindings ?? new List<TmCleanerFinding>()).Any(x => TmCleanerTmViewPartControl.FindingMatchesReviewBucket(x, bucket));
    }

    /// <summary>
    /// The five sort keys are fixed, and IssueCount at index 0 is the fallback selection.
    /// </summary>
    private void RefreshFindingSortChoices() {
      string currentValue = this.GetFilterValue(this._findingSortBox);
      this._findingSortBox.BeginUpdate();
      this._findingSortBox.Items.Clear();
      this._findingSortBox.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("IssueCount", L("同类数量", "Issue count")));
      this._findingSortBox.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("TU ↑", "TU ↑"));
      this._findingSortBox.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("TU ↓", "TU ↓"));
      this._findingSortBox.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("Severity", L("严重级别", "Severity")));
      this._findingSortBox.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("Rule", L("规则", "Rule")));
      // The search for the previous key is case-insensitive. A blank previous value, or a key that
      // is no longer listed, leaves index 0.
      int selectedIndex = 0;
      if (!string.IsNullOrWhiteSpace(currentValue)) {
        for (int i = 0; i < this._findingSortBox.Items.Count; ++i) {
          if (string.Equals(this.GetFilterItemKey(this._findingSortBox.Items[i]), currentValue, StringComparison.OrdinalIgnoreCase)) {
            selectedIndex = i;
            break;
          }
        }
      }
      this._findingSortBox.SelectedIndex = selectedIndex;
      this._findingSortBox.EndUpdate();
    }

    /// <summary>
    /// Categories come from GetFindingCategory, so a finding with no category still contributes its
    /// rule id or origin. Blank values are dropped. Distinct keeps the first spelling met, and the
    /// list is sorted ignoring case.
    /// </summary>
    private void RefreshFindingCategoryFilter(IReadOnlyList<TmCleanerFinding> openFindings) {
      List<string> categories = (openFindings ?? new List<TmCleanerFinding>())
        .Where(x => x != null)
        .Select(new Func<TmCleanerFinding, string>(TmCleanerTmViewPartControl.GetFindingCategory))
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
        .ToList();
      string currentValue = this.GetFilterValue(this._findingCategoryFilter);
      this._findingCategoryFilter.BeginUpdate();
      this._findingCategoryFilter.Items.Clear();
      this._findingCategoryFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("All", L("全部", "All")));
      foreach (string category in categories) {
        // The item key is the untranslated category and only the display text is translated, so
        // the selection survives a change of UI language.
        this._findingCategoryFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice(category, this.TranslateRuntimeText(category)));
      }
      int selectedIndex = 0;
      if (!string.IsNullOrWhiteSpace(currentValue)) {
        for (int i = 0; i < this._findingCategoryFilter.Items.Count; ++i) {
          if (string.Equals(this.GetFilterItemKey(this._findingCategoryFilter.Items[i]), currentValue, StringComparison.OrdinalIgnoreCase)) {
            selectedIndex = i;
            break;
          }
        }
      }
      this._findingCategoryFilter.SelectedIndex = selectedIndex;
      this._findingCategoryFilter.EndUpdate();
    }

    /// <summary>
    /// The four origin entries are the same whatever findings are passed. Their keys are the three
    /// canonical values from NormalizeFindingOriginFilter plus All.
    /// </summary>
    private void RefreshFindingOriginFilter(IReadOnlyList<TmCleanerFinding> openFindings) {
      string currentValue = this.GetFilterValue(this._findingOriginFilter);
      this._findingOriginFilter.BeginUpdate();
      this._findingOriginFilter.Items.Clear();
      this._findingOriginFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("All", L("全部", "All")));
      this._findingOriginFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("LLM", L("AI整库", "Full-TM AI")));
      this._findingOriginFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("LocalQA", L("规则预筛", "Rule Precheck")));
      this._findingOriginFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("LocalQAReview", L("AI复核规则结果", "AI Rule Review")));
      int selectedIndex = 0;
      if (!string.IsNullOrWhiteSpace(currentValue)) {
        for (int i = 0; i < this._findingOriginFilter.Items.Count; ++i) {
          if (string.Equals(this.GetFilterItemKey(this._findingOriginFilter.Items[i]), currentValue, StringComparison.OrdinalIgnoreCase)) {
            selectedIndex = i;
            break;
          }
        }
      }
      this._findingOriginFilter.SelectedIndex = selectedIndex;
      this._findingOriginFilter.EndUpdate();
    }

    /// <summary>
    /// Findings are grouped by signature, ignoring case, and each group takes its label from its
    /// first finding. A group is kept only if it has at least 3 findings or is the selected
    /// finding's group. The selected group sorts first, then larger counts, then labels, and the
    /// list is capped at 200. Example: A has 5 findings, B has 2 and C has 3, and the selected
    /// finding is in B. The items are All, Same as selected (key B), A (5) and C (3); B's own row
    /// is skipped by the loop below.
    /// </summary>
    private void RefreshFindingIssueFilter(IReadOnlyList<TmCleanerFinding> openFindings) {
      TmCleanerFinding selected = this.GetSelectedFinding();
      string selectedSignature = selected == null ? string.Empty : TmCleanerTmViewPartControl.GetFindingIssueSignature(selected).Signature;
      string currentValue = this.GetFilterValue(this._findingIssueFilter);
      var issueGroups = (openFindings ?? new List<TmCleanerFinding>())
        .Where(x => x != null)
        .Select(new Func<TmCleanerFinding, TmCleanerIssueSignature>(TmCleanerTmViewPartControl.GetFindingIssueSignature))
        .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Signature))
        .GroupBy(x => x.Signature, StringComparer.OrdinalIgnoreCase)
        .Select(x => new { Signature = x.Key, Label = x.First().Label, Count = x.Count() })
        .Where(x => x.Count >= 3 || string.Equals(x.Signature, selectedSignature, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(x => string.Equals(x.Signature, selectedSignature, StringComparison.OrdinalIgnoreCase))
        .ThenByDescending(x => x.Count)
        .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
        .Take(200)
        .ToList();
      this._findingIssueFilter.BeginUpdate();
      this._findingIssueFilter.Items.Clear();
      this._findingIssueFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("All", L("全部", "All")));
      // The Same as selected entry uses the signature itself as its key, so an issue filter set
      // from it matches by signature like any other entry.
      if (!string.IsNullOrWhiteSpace(selectedSignature))
        this._findingIssueFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice(selectedSignature, L("筛选当前同类", "Same as selected")));
      foreach (var issue in issueGroups) {
        if (string.IsNullOrWhiteSpace(selectedSignature) || !string.Equals(issue.Signature, selectedSignature, StringComparison.OrdinalIgnoreCase))
          this._findingIssueFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice(issue.Signature, issue.Label + " (" + issue.Count.ToString(CultureInfo.InvariantCulture) + ")"));
      }
      // If the previous signature's group fell below 3 findings and is not selected, its key is
      // gone and the box resets to All.
      int selectedIndex = 0;
      if (!string.IsNullOrWhiteSpace(currentValue)) {
        for (int i = 0; i < this._findingIssueFilter.Items.Count; ++i) {
          if (string.Equals(this.GetFilterItemKey(this._findingIssueFilter.Items[i]), currentValue, StringComparison.OrdinalIgnoreCase)) {
            selectedIndex = i;
            break;
          }
        }
      }
      this._findingIssueFilter.SelectedIndex = selectedIndex;
      this._findingIssueFilter.EndUpdate();
    }

    /// <summary>
    /// Unlike categories, blank severity keys are not filtered out. The order comes from
    /// GetSeverityFilterSortKey, and because OrderBy is stable, equal keys keep their first-seen
    /// order.
    /// </summary>
    private void RefreshFindingSeverityFilter(IReadOnlyList<TmCleanerFinding> openFindings) {
      List<string> severities = (openFindings ?? new List<TmCleanerFinding>())
        .Where(x => x != null)
        .Select(new Func<TmCleanerFinding, string>(TmCleanerTmViewPartControl.GetFindingSeverityKey))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(new Func<string, int>(TmCleanerTmViewPartControl.GetSeverityFilterSortKey))
        .ToList();
      string currentValue = this.GetFilterValue(this._findingSeverityFilter);
      this._findingSeverityFilter.BeginUpdate();
      this._findingSeverityFilter.Items.Clear();
      this._findingSeverityFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("All", L("全部", "All")));
      foreach (string severity in severities) {
        this._findingSeverityFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice(severity, this.TranslateSeverityLabel(severity)));
      }
      int selectedIndex = 0;
      if (!string.IsNullOrWhiteSpace(currentValue)) {
        for (int i = 0; i < this._findingSeverityFilter.Items.Count; ++i) {
          if (string.Equals(this.GetFilterItemKey(this._findingSeverityFilter.Items[i]), currentValue, StringComparison.OrdinalIgnoreCase)) {
            selectedIndex = i;
            break;
          }
        }
      }
      this._findingSeverityFilter.SelectedIndex = selectedIndex;
      this._findingSeverityFilter.EndUpdate();
    }

    /// <summary>
    /// All and HumanTodo are always offered. The other four buckets appear only when at least one
    /// open finding falls into them, so a selection whose bucket has emptied falls back to All.
    /// </summary>
    private void RefreshFindingReviewFilter(IReadOnlyList<TmCleanerFinding> openFindings) {
      string currentValue = this.GetFilterValue(this._findingReviewFilter);
      this._findingReviewFilter.BeginUpdate();
      this._findingReviewFilter.Items.Clear();
      this._findingReviewFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("All", L("全部状态", "All Statuses")));
      this._findingReviewFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("HumanTodo", L("待人工处理", "Needs Human Review")));
      if (TmCleanerTmViewPartControl.HasReviewBucket(openFindings, TmCleanerTmViewPartControl.FindingReviewBucket.AiReviewing))
        this._findingReviewFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("AiReviewing", L("规则结果复核中", "Rule Review In Progress")));
      if (TmCleanerTmViewPartControl.HasReviewBucket(openFindings, TmCleanerTmViewPartControl.FindingReviewBucket.AiConfirmed))
        this._findingReviewFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("AiConfirmed", L("AI已确认错误", "AI Confirmed Issues")));
      if (TmCleanerTmViewPartControl.HasReviewBucket(openFindings, TmCleanerTmViewPartControl.FindingReviewBucket.RulePendingReview))
        this._findingReviewFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("RulePendingReview", L("规则待复核", "Rule Findings Pending AI Review")));
      if (TmCleanerTmViewPartControl.HasReviewBucket(openFindings, TmCleanerTmViewPartControl.FindingReviewBucket.DirectAiFindings))
        this._findingReviewFilter.Items.Add(new TmCleanerTmViewPartControl.FindingFilterChoice("DirectAiFindings", L("AI直接审校结果", "Direct AI Review Findings")));
      int selectedIndex = 0;
      if (!string.IsNullOrWhiteSpace(currentValue)) {
        for (int i = 0; i < this._findingReviewFilter.Items.Count; ++i) {
          if (string.Equals(this.GetFilterItemKey(this._findingReviewFilter.Items[i]), currentValue, StringComparison.OrdinalIgnoreCase)) {
            selectedIndex = i;
            break;
          }
        }
      }
      this._findingReviewFilter.SelectedIndex = selectedIndex;
      this._findingReviewFilter.EndUpdate();
    }

    /// <summary>
    /// Falls back from category to rule id to origin, trimming each. The first non-blank value goes
    /// through NormalizeCategoryDisplay; if all three are blank, the result is Uncategorized.
    /// Example: Category "  " and RuleId " R1 " give NormalizeCategoryDisplay("R1").
    /// </summary>
    private static string GetFindingCategory(TmCleanerFinding finding) {
      if (finding == null)
        return string.Empty;
      string category = (finding.Category ?? string.Empty).Trim();
      if (category.Length > 0)
        return TmCleanerTmViewPartControl.NormalizeCategoryDisplay(category);
      string ruleId = (finding.RuleId ?? string.Empty).Trim();
      if (ruleId.Length > 0)
        return TmCleanerTmViewPartControl.NormalizeCategoryDisplay(ruleId);
      string origin = (finding.Origin ?? string.Empty).Trim();
      return origin.Length <= 0 ? "Uncategorized" : TmCleanerTmViewPartControl.NormalizeCategoryDisplay(origin);
    }

    /// <summary>
    /// Every issue signature used in this file is obtained here, so grouping and selection matching
    /// share one source of signatures.
    /// </summary>
    private static TmCleanerIssueSignature GetFindingIssueSignature(TmCleanerFinding finding) {
      return TmCleanerIssueSignatureService.GetCachedOrBuild(finding);
    }

    /// <summary>
    /// Returns one of three canonical spellings. Trimmed, case-insensitive LocalQA and
    /// LocalQAReview map to themselves, and anything else, including null or blank, maps to LLM.
    /// Example: " localqa " gives LocalQA.
    /// </summary>
    private static string NormalizeFindingOriginFilter(string origin) {
      string value = (origin ?? string.Empty).Trim();
      if (string.Equals(value, "LocalQA", StringComparison.OrdinalIgnoreCase))
        return "LocalQA";
      return string.Equals(value, "LocalQAReview", StringComparison.OrdinalIgnoreCase) ? "LocalQAReview" : "LLM";
    }
  }
}
