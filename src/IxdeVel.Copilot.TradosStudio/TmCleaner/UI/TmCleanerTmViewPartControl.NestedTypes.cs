/*
 * Gathers the Trados translation-memory view's state and renders TM Cleaner findings and pending
 * changes for display. BuildContextSnapshot reads the active page, the row selection and the TM
 * path. Most of these come from non-public Trados members reached by reflection; a missing member
 * yields null and the snapshot keeps its defaults. When the TM path maps to a new workspace key,
 * SwitchWorkspaceIfNeeded clears the per-TM caches and queues a list refresh on the UI thread.
 * Access is gated by a lease check, with a feature-policy fallback, that yields a snapshot used to
 * build feature flags and a disabled reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Core;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Static, so one dictionary is shared by every instance of the control for the life of the
        /// process. Keys compare ordinally ignoring case, so two keys that differ only in letter
        /// case share one entry.
        /// </summary>
        private static readonly Dictionary<string, bool> _tmInvalidTuProbeCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set to false at type initialization and readonly, so its value cannot change at run
        /// time.
        /// </summary>
        private static readonly bool _enableExactPageLocate = false;

        /// <summary>
        /// Fills the snapshot in a fixed order: the active TU, then page index and size, then the
        /// optional page rows, the TM path and the selection. Index, size, path and selection all
        /// come from one maintenance-session read. A null controller returns a snapshot with its
        /// defaults. With includeVisibleRows false, page rows and the explicit selection are
        /// skipped, so the selection can only be the active TU.
        /// </summary>
        private static TmCleanerTmContextSnapshot BuildContextSnapshot(
            TranslationMemoriesViewController controller,
            bool includeVisibleRows)
        {
            var snapshot = new TmCleanerTmContextSnapshot();
            if (controller == null)
            {
                return snapshot;
            }

            snapshot.ActiveTranslationUnit = controller.GetActiveTranslationUnit();
            snapshot.ActiveTuToken = FormatToken(snapshot.ActiveTranslationUnit?.ResourceId);
            // Starts at zero so the count stays zero when rows are not requested or the page list
            // comes back null.
            snapshot.ActivePageRowCount = 0;
            // The session is reached through the controller's non-public _tmManagementService
            // field. If the field or the property is absent, the helpers return null and both page
            // resolvers receive null.
            var maintenanceSessionForContext = GetPropertyValue(GetPrivateFieldValue(controller, "_tmManagementService"), "ActiveMaintenanceSession");
            snapshot.ActivePageIndex = ResolveCurrentMaintenancePageIndex(maintenanceSessionForContext);
            snapshot.ActivePageSize = ResolveConfiguredMaintenancePageSize(maintenanceSessionForContext);

            if (includeVisibleRows)
            {
                var translationUnits = controller.GetAllTranslationUnitsFromActivePage();
                if (translationUnits != null)
                {
                    // The count is taken before null entries are filtered, so it can exceed the
                    // list size. For example, a page of 25 entries with 2 nulls gives a count of
                    // 25 and a list of 23.
                    snapshot.ActivePageRowCount = translationUnits.Count;
                    snapshot.ActivePageTranslationUnits = translationUnits
                        .Where(x => x != null)
                        .ToList();
                }
            }

            var maintenanceSession = maintenanceSessionForContext;
            snapshot.TmPath = ResolveTmPath(maintenanceSession);
            if (includeVisibleRows)
            {
                var selectedRowHandleTranslationUnits = TryGetSelectedRowsTranslationUnits(maintenanceSession);
                // HasExplicitSelection is set only when reflection produced at least one row; an
                // empty result leaves it false and lets the active-TU fallback below apply.
                if (selectedRowHandleTranslationUnits.Count > 0)
                {
                    snapshot.HasExplicitSelection = true;
                    snapshot.SelectedTranslationUnits = selectedRowHandleTranslationUnits;
                }
            }

            // With no explicit selection, the active TU acts as a one-item selection. If there is
            // no active TU either, the list keeps the value the snapshot type gave it.
            if (snapshot.SelectedTranslationUnits.Count == 0 && snapshot.ActiveTranslationUnit != null)
            {
                snapshot.SelectedTranslationUnits = new List<TranslationUnit> { snapshot.ActiveTranslationUnit };
            }

            return snapshot;
        }

        /// <summary>
        /// Walks session field _tmControl, then its SelectedRows, then GetTranslationUnit(handle)
        /// for each row, then the item's MemoryTranslationUnit. Any missing link along that chain
        /// returns an empty list rather than throwing.
        /// </summary>
        private static List<TranslationUnit> TryGetSelectedRowsTranslationUnits(object maintenanceSession)
        {
            var result = new List<TranslationUnit>();
            if (maintenanceSession == null)
            {
                return result;
            }

            var tmControl = GetPrivateFieldValue(maintenanceSession, "_tmControl");
            if (tmControl == null)
            {
                return result;
            }

            var selectedRows = GetPropertyValue(tmControl, "SelectedRows") as System.Collections.IEnumerable;
            if (selectedRows == null)
            {
                return result;
            }

            MethodInfo getTranslationUnitMethod = null;
            foreach (var rowHandle in selectedRows)
            {
                if (rowHandle == null)
                {
                    continue;
                }

                // The method is looked up once, by the runtime type of the first non-null handle,
                // and reused for every later handle.
                if (getTranslationUnitMethod == null)
                {
                    getTranslationUnitMethod = tmControl.GetType().GetMethod(
                        "GetTranslationUnit",
                        BindingFlags.Instance | BindingFlags.Public,
                        null,
                        new[] { rowHandle.GetType() },
                        null);
                }

                // While no matching public overload is found, the row is skipped and the lookup is
                // tried again on the next row, because the variable is still null.
                if (getTranslationUnitMethod == null)
                {
                    continue;
                }

                var rowItem = getTranslationUnitMethod.Invoke(tmControl, new[] { rowHandle });
                // Rows whose item has no MemoryTranslationUnit, or whose value is not a
                // TranslationUnit, are dropped without error.
                if (GetPropertyValue(rowItem, "MemoryTranslationUnit") is TranslationUnit rowTranslationUnit)
                {
                    result.Add(rowTranslationUnit);
                }
            }

            // Removes duplicates by the "Id|Guid" token and keeps the first occurrence in
            // selection order. TUs with a null ResourceId all map to the empty string, so only the
            // first of them is kept.
            return result
                .GroupBy(x => FormatToken(x.ResourceId), StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();
        }

        /// <summary>
        /// Tries three sources in turn: the typed FileBasedTranslationMemory.FilePath, then a
        /// FilePath property read by reflection for other TM types, then a Uri property. Returns
        /// the empty string when none of them gives a value.
        /// </summary>
        private static string ResolveTmPath(object maintenanceSession)
        {
            if (maintenanceSession == null)
            {
                return string.Empty;
            }

            var directionManager = GetPropertyValue(maintenanceSession, "TmLanguageDirectionManagementObject");
            var tm = GetPropertyValue(directionManager, "TranslationMemory");
            if (tm == null)
            {
                return string.Empty;
            }

            if (tm is FileBasedTranslationMemory fileBasedTm &&
                !string.IsNullOrWhiteSpace(fileBasedTm.FilePath))
            {
                return fileBasedTm.FilePath;
            }

            if (GetPropertyValue(tm, "FilePath") is string filePath &&
                !string.IsNullOrWhiteSpace(filePath))
            {
                return filePath;
            }

            if (GetPropertyValue(tm, "Uri") is Uri uri)
            {
                // A file URI yields its local operating-system path; any other URI is returned as
                // its full string form.
                return uri.IsFile ? uri.LocalPath : uri.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Immutable after construction; it pairs whether a local QA review was handled with
        /// whether it changed anything.
        /// </summary>
        private sealed class LocalQaReviewApplyResult
        {
            public LocalQaReviewApplyResult(bool handled, bool changed)
            {
                Handled = handled;
                Changed = changed;
            }

            public bool Handled { get; private set; }
            public bool Changed { get; private set; }
        }

        /// <summary>
        /// Walks from the runtime type up through each base type, because GetField with NonPublic
        /// does not return private fields declared on base classes. The first match wins, so a
        /// derived field hides a base field of the same name. Returns null for a null target, a
        /// blank name or no match.
        /// </summary>
        private static object GetPrivateFieldValue(object target, string fieldName)
        {
            if (target == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }

            return null;
        }

        /// <summary>
        /// Lookup is delegated to FindInstanceProperty. Any exception thrown by the getter is
        /// swallowed and returned as null, so callers cannot tell a throwing getter from an absent
        /// property or a null value.
        /// </summary>
        private static object GetPropertyValue(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            var property = FindInstanceProperty(target.GetType(), propertyName);
            if (property == null)
            {
                return null;
            }

            try
            {
                return property.GetValue(target, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces "Id|Guid", with Id in invariant culture and Guid in the hyphenated "D" format.
        /// For example, Id 42 gives "42|" followed by the 36-character GUID. A null token gives the
        /// empty string.
        /// </summary>
        private static string FormatToken(PersistentObjectToken token)
        {
            return token == null
                ? string.Empty
                : token.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + token.Guid.ToString("D");
        }

        /// <summary>
        /// Joins the three parts with '|' and turns nulls into empty strings. For example, tuId "7"
        /// and a null tuGuid give "7||" followed by the action's ToString text.
        /// </summary>
        private static string BuildOperationKey(string tuId, string tuGuid, TmCleanerPendingAction action)
        {
            return (tuId ?? string.Empty) + "|" + (tuGuid ?? string.Empty) + "|" + action.ToString();
        }

        /// <summary>
        /// Holds one piece of diff input text; null becomes empty, so later joins need no null
        /// check.
        /// </summary>
        private struct DiffToken
        {
            public DiffToken(string text)
            {
                Text = text ?? string.Empty;
            }

            public string Text { get; private set; }
        }

        /// <summary>
        /// Pairs a diff operation kind with its text, normalizing null text to empty.
        /// </summary>
        private struct DiffOp
        {
            public DiffOp(DiffOpKind kind, string text)
            {
                Kind = kind;
                Text = text ?? string.Empty;
            }

            public DiffOpKind Kind { get; private set; }
            public string Text { get; private set; }
        }

        /// <summary>
        /// Mutable result of a TM locate attempt: the page and row where the TU was found, the
        /// number of pages scanned, and text describing the failure and the filter used.
        /// </summary>
        private sealed class TmLocateOutcome
        {
            public bool IsFound { get; set; }
            public int PageIndex { get; set; }
            public int RowIndex { get; set; }
            public int PagesScanned { get; set; }
            public string FailureReason { get; set; }
            public string FilterDescription { get; set; }
        }

        /// <summary>
        /// A source/target text pair offered as a filter for the native TM view, with a description
        /// for display.
        /// </summary>
        private sealed class TmNativeTextFilterCandidate
        {
            public string SourceText { get; set; }
            public string TargetText { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Carries one finding together with its source and target projections and its TU GUID for
        /// display.
        /// </summary>
        private sealed class NativeFindingDisplayResolution
        {
            public TmCleanerFinding Finding { get; set; }
            public TmCleanerSegmentProjection SourceProjection { get; set; }
            public TmCleanerSegmentProjection TargetProjection { get; set; }
            public string TuGuid { get; set; }
        }

        /// <summary>
        /// Pairs a finding with a numeric request id.
        /// </summary>
        private sealed class NativeFindingDisplayRequest
        {
            public TmCleanerFinding Finding { get; set; }
            public int RequestId { get; set; }
        }

        /// <summary>
        /// A named action with an optional failure callback. The two-argument constructor passes
        /// null for onFailure, so OnFailure may be null while Name is never null.
        /// </summary>
        private sealed class DeferredMutation
        {
            public DeferredMutation(string name, Action execute)
                : this(name, execute, null)
            {
            }

            public DeferredMutation(string name, Action execute, Action<Exception> onFailure)
            {
                Name = name ?? string.Empty;
                Execute = execute;
                OnFailure = onFailure;
            }

            public string Name { get; private set; }
            public Action Execute { get; private set; }
            public Action<Exception> OnFailure { get; private set; }
        }

        /// <summary>
        /// Records the page and row where a TU was located in a given TM, the page size used,
        /// whether the match was exact, and when the entry was written.
        /// </summary>
        private sealed class TmLocateCacheEntry
        {
            public string TmPath { get; set; }
            public int PageIndex { get; set; }
            public int RowIndex { get; set; }
            public int PageSize { get; set; }
            public bool Exact { get; set; }
            public DateTime UpdatedAtUtc { get; set; }
        }

        /// <summary>
        /// Input for a locate-cache warmup: TU id, an optional GUID and the warmup key.
        /// </summary>
        private sealed class TmLocateCacheWarmupRequest
        {
            public int TuId { get; set; }
            public Guid? RequestedGuid { get; set; }
            public string WarmupKey { get; set; }
        }

        /// <summary>
        /// Output of a warmup, carrying the TU identity and key back with the cache entry that was
        /// found.
        /// </summary>
        private sealed class TmLocateCacheWarmupResult
        {
            public int TuId { get; set; }
            public string TuGuid { get; set; }
            public string WarmupKey { get; set; }
            public TmLocateCacheEntry Entry { get; set; }
        }

        /// <summary>
        /// One span of diff text with its kind, enabled state, start offset and length.
        /// </summary>
        private sealed class DiffVisualToken
        {
            public DiffOpKind Kind { get; set; }
            public string Text { get; set; }
            public bool Enabled { get; set; }
            public int Start { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// Holds a copy of the change built by ClonePendingChange, so reassigning the source
        /// object's properties later does not alter what this item shows. ToString formats the copy
        /// through the outer FormatPendingDisplay with the given translator.
        /// </summary>
        private sealed class TmCleanerPendingListItem
        {
            private readonly Func<string, string> _translator;

            public TmCleanerPendingListItem(TmCleanerPendingChange change, Func<string, string> translator)
            {
                Change = ClonePendingChange(change);
                _translator = translator;
            }

            public TmCleanerPendingChange Change { get; private set; }

            public override string ToString()
            {
                return TmCleanerTmViewPartControl.FormatPendingDisplay(Change, _translator);
            }

            /// <summary>
            /// A null source yields a blank change. Every null string becomes empty, while Action,
            /// ReviewStatus and the timestamps are copied as they are.
            /// </summary>
            private static TmCleanerPendingChange ClonePendingChange(TmCleanerPendingChange source)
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
        }

        /// <summary>
        /// Renders one finding in three text forms. A null finding is replaced with an empty one,
        /// so the property getters never dereference null.
        /// </summary>
        private sealed class TmCleanerFindingListItem
        {
            private readonly Func<string, string> _translator;

            public TmCleanerFindingListItem(int displayIndex, TmCleanerFinding finding, Func<string, string> translator)
            {
                DisplayIndex = displayIndex;
                Finding = finding ?? new TmCleanerFinding();
                _translator = translator;
            }

            public int DisplayIndex { get; private set; }
            public TmCleanerFinding Finding { get; private set; }

            /// <summary>
            /// Uses the first non-blank of AnalysisSummary and Reason, otherwise Suggestion, which
            /// may itself be empty. The text is translated before being passed to Truncate with a
            /// limit of 120.
            /// </summary>
            public string SummaryText
            {
                get
                {
                    var summary = !string.IsNullOrWhiteSpace(Finding.AnalysisSummary)
                        ? Finding.AnalysisSummary
                        : (!string.IsNullOrWhiteSpace(Finding.Reason)
                            ? Finding.Reason
                            : (Finding.Suggestion ?? string.Empty));
                    return TmCleanerTmViewPartControl.Truncate(TranslateIfNeeded(summary), 120);
                }
            }

            /// <summary>
            /// Category falls back to RuleId when blank; a blank rule or origin shows as "-". For
            /// example, index 3, severity S, no review prefix, category C, rule R1, blank origin
            /// and TuId "15" give "#3 S | C | R1 | - | TU 15" before translation and truncation.
            /// </summary>
            public string MetaText
            {
                get
                {
                    var categoryText = TmCleanerTmViewPartControl.NormalizeCategoryDisplay(
                        !string.IsNullOrWhiteSpace(Finding.Category)
                            ? Finding.Category
                            : (Finding.RuleId ?? string.Empty));
                    var reviewPrefix = ResolveFindingReviewPrefix(Finding);
                    var severityText = TranslateIfNeeded(Finding.Severity.ToString());
                    if (!string.IsNullOrWhiteSpace(reviewPrefix))
                    {
                        severityText = reviewPrefix + " " + severityText;
                    }
                    var ruleText = string.IsNullOrWhiteSpace(Finding.RuleId) ? "-" : Finding.RuleId;
                    var originText = string.IsNullOrWhiteSpace(Finding.Origin) ? "-" : Finding.Origin;
                    return string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "#{0} {1} | {2} | {3} | {4} | TU {5}",
                        DisplayIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        severityText,
                        TmCleanerTmViewPartControl.Truncate(TranslateIfNeeded(categoryText), 22),
                        TmCleanerTmViewPartControl.Truncate(ruleText, FindingListBaseItemHeight),
                        TmCleanerTmViewPartControl.Truncate(TranslateIfNeeded(originText), 16),
                        Finding.TuId ?? string.Empty);
                }
            }

            public string CompactText
            {
                get
                {
                    var summary = SummaryText;
                    // When the summary comes out blank, it tries Suggestion and then Reason using
                    // null checks rather than blank checks, then translates and truncates the
                    // result to 120.
                    if (string.IsNullOrWhiteSpace(summary))
                    {
                        summary = TmCleanerTmViewPartControl.Truncate(
                            TranslateIfNeeded(Finding.Suggestion ?? Finding.Reason ?? string.Empty),
                            120);
                    }

                    return string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "{0} | {1}",
                        MetaText,
                        summary);
                }
            }

            /// <summary>
            /// Differs from MetaText in four ways: severity is not translated, category is not
            /// truncated, the detail is truncated to 80, and the TU appears as "TU #id:" before the
            /// detail.
            /// </summary>
            public override string ToString()
            {
                var categoryText = TmCleanerTmViewPartControl.NormalizeCategoryDisplay(
                    !string.IsNullOrWhiteSpace(Finding.Category)
                        ? Finding.Category
                        : (Finding.RuleId ?? string.Empty));
                var detailText = !string.IsNullOrWhiteSpace(Finding.AnalysisSummary)
                    ? Finding.AnalysisSummary
                    : (!string.IsNullOrWhiteSpace(Finding.Reason)
                        ? Finding.Reason
                        : (Finding.Suggestion ?? string.Empty));
                var tuText = Finding.TuId ?? string.Empty;
                var severityText = Finding.Severity.ToString();
                var reviewPrefix = ResolveFindingReviewPrefix(Finding);
                if (!string.IsNullOrWhiteSpace(reviewPrefix))
                {
                    severityText = reviewPrefix + " " + severityText;
                }
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "#{0} | {1} | {2} | {3} | TU #{4}: {5}",
                    DisplayIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    severityText,
                    TranslateIfNeeded(categoryText),
                    string.IsNullOrWhiteSpace(Finding.RuleId) ? "-" : Finding.RuleId,
                    tuText,
                    TmCleanerTmViewPartControl.Truncate(TranslateIfNeeded(detailText), 80));
            }

            /// <summary>
            /// A Deferred status gives one fixed marker, and a Reviewed finding whose Origin equals
            /// "LocalQA" ignoring case gives another; both pass through the translator. In every
            /// other case it returns the empty string, which callers test before prefixing
            /// severity.
            /// </summary>
            private string ResolveFindingReviewPrefix(TmCleanerFinding finding)
            {
                if (finding == null)
                {
                    return string.Empty;
                }

                if (finding.ReviewStatus == TmCleanerReviewStatus.Deferred)
                {
                    return TranslateIfNeeded("[规则复核中]");
                }

                if (finding.ReviewStatus == TmCleanerReviewStatus.Reviewed &&
                    string.Equals(finding.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase))
                {
                    return TranslateIfNeeded("[AI已确认]");
                }

                return string.Empty;
            }

            /// <summary>
            /// Null becomes empty. With no translator, or when the translator throws, the input is
            /// returned unchanged, so building display text never fails because of translation.
            /// </summary>
            private string TranslateIfNeeded(string value)
            {
                var source = value ?? string.Empty;
                try
                {
                    return _translator != null ? _translator(source) : source;
                }
                catch
                {
                    return source;
                }
            }
        }

        /// <summary>
        /// The constructor clamps the counts to zero or more and makes TotalCount at least
        /// VisibleCount. For example, visible 50, total 30 and next -5 become 50, 50 and 0.
        /// </summary>
        private sealed class TmCleanerFindingLoadMoreItem
        {
            public TmCleanerFindingLoadMoreItem(int visibleCount, int totalCount, int nextCount, bool chinese)
            {
                VisibleCount = Math.Max(0, visibleCount);
                TotalCount = Math.Max(VisibleCount, totalCount);
                NextCount = Math.Max(0, nextCount);
                Chinese = chinese;
            }

            public int VisibleCount { get; private set; }
            public int TotalCount { get; private set; }
            public int NextCount { get; private set; }
            private bool Chinese { get; set; }

            /// <summary>
            /// The Chinese flag chooses the wording; both forms show the same three numbers in
            /// invariant culture.
            /// </summary>
            public override string ToString()
            {
                if (!Chinese)
                {
                    return "Showing " + VisibleCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " / " + TotalCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " findings. Click to load next " + NextCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
                }

                return "已显示 " + VisibleCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " / " + TotalCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 条，点击加载后续 " + NextCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 条";
            }
        }

        /// <summary>
        /// A plain text row for the findings list; a null message shows as empty.
        /// </summary>
        private sealed class TmCleanerFindingListStatusItem
        {
            public TmCleanerFindingListStatusItem(string message)
            {
                Message = message ?? string.Empty;
            }

            public string Message { get; private set; }

            public override string ToString()
            {
                return Message ?? string.Empty;
            }
        }

        /// <summary>
        /// Display falls back to Key when blank. For example, key "x" with display " " shows "x".
        /// </summary>
        private sealed class FindingFilterChoice
        {
            public FindingFilterChoice(string key, string display)
            {
                Key = key ?? string.Empty;
                Display = string.IsNullOrWhiteSpace(display) ? Key : display;
            }

            public string Key { get; private set; }
            public string Display { get; private set; }

            public override string ToString()
            {
                return Display ?? string.Empty;
            }
        }

        /// <summary>
        /// Pairs a rule id with a finding key.
        /// </summary>
        private sealed class LocalQaReviewRow
        {
            public string RuleId { get; set; }
            public string FindingKey { get; set; }
        }

        /// <summary>
        /// The chosen full-TM run mode with its starting TU id and maximum TU count.
        /// </summary>
        private sealed class FullTmStartSelection
        {
            public TmCleanerFullTmStartMode Mode { get; set; }
            public int StartTuId { get; set; }
            public int MaxTuCount { get; set; }
        }

        /// <summary>
        /// Does nothing when the key equals the last one by ordinal comparison; keys are already
        /// lowercased. Otherwise it switches the workspace for the current user and records the
        /// path. It then clears the TU snapshots, writeback suppressions, session-hidden findings,
        /// locate cache and finding cache, so no per-TM state carries over to the new TM.
        /// </summary>
        private void SwitchWorkspaceIfNeeded(string tmPath)
        {
            var workspaceKey = BuildWorkspaceKey(tmPath);
            if (string.Equals(workspaceKey, _lastWorkspaceKey, StringComparison.Ordinal))
            {
                return;
            }

            var workspaceStateService = EnsureWorkspaceStateService();
            workspaceStateService.UseWorkspace(workspaceKey, Environment.UserName ?? string.Empty);
            workspaceStateService.UpdateProjectPath(tmPath ?? string.Empty);
            _lastWorkspaceKey = workspaceKey;
            QueueTmPathWarmup(tmPath);
            _nativeTuSnapshotsByToken.Clear();
            _writebackRevisionSuppressionByToken.Clear();
            _sessionHiddenFindingKeys.Clear();
            ClearLocateCache();
            InvalidateFindingCache();
            ScheduleWorkspaceListRefresh();
        }

        /// <summary>
        /// Called from another thread, it re-posts itself to the UI thread and returns. On the UI
        /// thread, it still posts the refresh through BeginInvoke, so the refresh runs after the
        /// current message finishes. Disposal is checked again inside the callback, because the
        /// control may be disposed between posting and running. Lists refresh in the order pending,
        /// findings, revisions.
        /// </summary>
        private void ScheduleWorkspaceListRefresh()
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke((Action)(ScheduleWorkspaceListRefresh));
                return;
            }

            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                RefreshPendingList();
                RefreshFindingList();
                RefreshRevisionList();
            }));
        }

        /// <summary>
        /// A blank path, or one that normalizes to blank, maps to UnknownWorkspaceKey. For example,
        /// "D:\Data\Memory.sdltm\" becomes "tm:d:\data\memory.sdltm".
        /// </summary>
        private static string BuildWorkspaceKey(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return UnknownWorkspaceKey;
            }

            var normalized = NormalizePathForKey(tmPath);
            return string.IsNullOrWhiteSpace(normalized)
                ? UnknownWorkspaceKey
                : "tm:" + normalized;
        }

        /// <summary>
        /// Resolves to a full path, trims trailing separators and lowercases invariantly, so
        /// spellings that differ only in case or a trailing slash share a key. If GetFullPath
        /// throws, it falls back to the trimmed, lowercased input without resolving it.
        /// </summary>
        private static string NormalizePathForKey(string pathValue)
        {
            if (string.IsNullOrWhiteSpace(pathValue))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(pathValue.Trim())
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .ToLowerInvariant();
            }
            catch
            {
                return pathValue.Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Starts from the default flags and turns off four of them when access is disabled. A null
        /// snapshot becomes a new one whose IsEnabled defaults to false, so null also disables
        /// those four flags.
        /// </summary>
        private static TmCleanerFeatureFlags CreateFeatureFlags(TmCleanerAccessSnapshot accessSnapshot)
        {
            accessSnapshot = accessSnapshot ?? new TmCleanerAccessSnapshot();
            var flags = TmCleanerFeatureFlags.CreateDefaultEnabled();
            if (!accessSnapshot.IsEnabled)
            {
                flags.EnableWorkspace = false;
                flags.EnableTmViewPartEnhancement = false;
                flags.EnableTmWriteService = false;
                flags.EnableLifecycleGuards = false;
                return flags;
            }

            return flags;
        }

        /// <summary>
        /// Runs the full access resolution on every call, including a possible lease sync that
        /// waits up to nine seconds.
        /// </summary>
        private static bool IsTmCleanerTeamPlanEnabled()
        {
            return ResolveTmCleanerAccessSnapshot().IsEnabled;
        }

        /// <summary>
        /// Checked in this order: the IXDEVEL_TM_CLEANER_DISABLE override ("1" or "true"), the
        /// cached lease, a lease sync when a key exists, an active lease lacking the entitlement,
        /// and finally the feature policy. Any exception denies access and includes its message in
        /// the reason.
        /// </summary>
        private static TmCleanerAccessSnapshot ResolveTmCleanerAccessSnapshot()
        {
            // The value is trimmed and compared ignoring case, so " TRUE " and "1" disable access,
            // while a value such as "yes" does not.
            var disableEnv = Environment.GetEnvironmentVariable("IXDEVEL_TM_CLEANER_DISABLE");
            if (!string.IsNullOrWhiteSpace(disableEnv) &&
                (string.Equals(disableEnv.Trim(), "1", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(disableEnv.Trim(), "true", StringComparison.OrdinalIgnoreCase)))
            {
                return new TmCleanerAccessSnapshot
                {
                    IsEnabled = false,
                    DisabledReason = "TM Cleaner enhancement is disabled by IXDEVEL_TM_CLEANER_DISABLE."
                };
            }

            try
            {
                var config = SettingsManager.LoadConfig();
                var licenseKey = config?.LicenseKey ?? string.Empty;
                var licenseDecision = LicenseLeaseManager.GetSnapshot(licenseKey);
                if (HasTmCleanerEntitlement(licenseDecision))
                {
                    return new TmCleanerAccessSnapshot
                    {
                        IsEnabled = true,
                        DisabledReason = string.Empty
                    };
                }

                if (!string.IsNullOrWhiteSpace(licenseKey))
                {
                    // The synced decision replaces the cached one even when it is still not
                    // entitled, so the check below uses the refreshed lease.
                    licenseDecision = TrySynchronizeTmCleanerLicense(licenseKey, licenseDecision);
                    if (HasTmCleanerEntitlement(licenseDecision))
                    {
                        return new TmCleanerAccessSnapshot
                        {
                            IsEnabled = true,
                            DisabledReason = string.Empty
                        };
                    }
                }

                // When a usable lease exists but lacks the product, this returns straight away
                // with its own message and the feature policy is not consulted.
                if (licenseDecision != null && licenseDecision.IsUsableForLicenseApi && !string.IsNullOrWhiteSpace(licenseKey))
                {
                    return new TmCleanerAccessSnapshot
                    {
                        IsEnabled = false,
                        DisabledReason = "This license is active, but it does not include TM Cleaner. Please use a TM Cleaner or bundle license."
                    };
                }

                // Reached only without a usable keyed lease. Access is granted by the "tm-cleaner"
                // entitlement or a "Team" plan, the same test HasTmCleanerEntitlement applies to a
                // lease.
                var policy = FeaturePolicyResolver.GetCurrentPolicy(config);
                if (policy == null)
                {
                    return new TmCleanerAccessSnapshot
                    {
                        IsEnabled = false,
                        DisabledReason = "TM Cleaner requires a license with the tm-cleaner entitlement."
                    };
                }

                var enabled = policy.HasEntitlement("tm-cleaner") ||
                              string.Equals(policy.CommercialPlan ?? string.Empty, "Team", StringComparison.OrdinalIgnoreCase);
                return new TmCleanerAccessSnapshot
                {
                    IsEnabled = enabled,
                    DisabledReason = enabled
                        ? string.Empty
                        : "TM Cleaner requires a license with the tm-cleaner entitlement."
                };
            }
            catch (Exception ex)
            {
                return new TmCleanerAccessSnapshot
                {
                    IsEnabled = false,
                    DisabledReason = "TM Cleaner license state could not be read: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Passes a token that is cancelled after nine seconds and blocks the calling thread until
        /// the sync returns. Any exception, including one from cancellation, is logged by type name
        /// only, and the earlier decision is returned.
        /// </summary>
        private static LicenseLeaseDecision TrySynchronizeTmCleanerLicense(string licenseKey, LicenseLeaseDecision fallback)
        {
            try
            {
                using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(9)))
                {
                    return LicenseLeaseManager.SynchronizeAsync(licenseKey, timeout.Token)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog("[TmCleaner] License sync before gate failed: " + ex.GetType().Name);
                return fallback;
            }
        }

        /// <summary>
        /// Requires a non-null, usable lease, plus either "tm-cleaner" among its product
        /// entitlements or a "Team" plan compared ignoring case.
        /// </summary>
        private static bool HasTmCleanerEntitlement(LicenseLeaseDecision decision)
        {
            return decision != null &&
                   decision.IsUsableForLicenseApi &&
                   (ProductEntitlementIds.Contains(decision.ProductEntitlements, "tm-cleaner") ||
                    string.Equals(decision.CommercialPlan ?? string.Empty, "Team", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a generic message when the snapshot is null or its reason is blank.
        /// </summary>
        private static string ResolveDisabledReason(TmCleanerAccessSnapshot accessSnapshot)
        {
            if (accessSnapshot != null && !string.IsNullOrWhiteSpace(accessSnapshot.DisabledReason))
            {
                return accessSnapshot.DisabledReason;
            }

            return "TM Cleaner enhancement is disabled.";
        }

        /// <summary>
        /// IsEnabled defaults to false, so a snapshot built without setting it denies access.
        /// </summary>
        private sealed class TmCleanerAccessSnapshot
        {
            public bool IsEnabled { get; set; }
            public string DisabledReason { get; set; }
        }
    }
}
