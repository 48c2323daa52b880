/*
 * Builds a risk-graded preview of pending translation-unit edits and deletions against a
 * file-based translation memory, without writing anything. BuildPreview opens the TM and resolves
 * one language direction. It then turns each non-null pending change into a row: it finds the
 * current TU by its saved token, or by snapshot text if the token fails, and grades the row
 * Blocked, High, Medium or Low with reasons. A private context object lives for the whole loop,
 * caching TUs by token and holding an optional duplicate-lookup session that is disposed when the
 * loop ends. Summary counts are derived from the finished rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Holds no instance state, so each BuildPreview call creates its own context and TU cache, and
    /// separate calls share nothing.
    /// </summary>
    public sealed class TmCleanerWritePreviewService
    {
        /// <summary>
        /// Lives for one BuildPreview loop. It caches TUs read by token and sends exact-match and
        /// duplicate lookups through an open session when TryOpenSession succeeded, otherwise
        /// through the static path-based lookup on every call.
        /// </summary>
        private sealed class TmCleanerWritePreviewContext : IDisposable
        {
            /// <summary>
            /// Stays null when the direction is null or the session could not be opened; every
            /// lookup method checks it and falls back to the static calls that take tmPath.
            /// </summary>
            private readonly TmCleanerFileBasedTmDuplicateLookupSession _duplicateLookupSession;
            /// <summary>
            /// Keys come from FormatToken, for example "42|" followed by the hyphenated GUID, and
            /// are compared ignoring case.
            /// </summary>
            private readonly Dictionary<string, TranslationUnit> _translationUnitsByToken =
                new Dictionary<string, TranslationUnit>(StringComparer.OrdinalIgnoreCase);

            public TmCleanerWritePreviewContext(
                string tmPath,
                ITranslationMemoryLanguageDirection direction)
            {
                // Without a direction every row is blocked before any lookup, so no session is
                // opened and Dispose has nothing to release.
                if (direction == null)
                {
                    return;
                }

                TmCleanerFileBasedTmDuplicateLookupSession duplicateLookupSession;
                // A failed open is not treated as an error; the field simply remains null.
                if (TmCleanerFileBasedTmDuplicateLookup.TryOpenSession(
                        tmPath,
                        out duplicateLookupSession))
                {
                    _duplicateLookupSession = duplicateLookupSession;
                }
            }

            /// <summary>
            /// Returns the cached TU when the token was seen before; otherwise it reads the TU from
            /// the direction. Exceptions from that read are not caught here, so each caller decides
            /// how to handle them.
            /// </summary>
            public TranslationUnit GetTranslationUnit(
                ITranslationMemoryLanguageDirection direction,
                PersistentObjectToken token)
            {
                if (direction == null || token == null)
                {
                    return null;
                }

                string key = FormatToken(token);
                TranslationUnit cachedUnit;
                if (_translationUnitsByToken.TryGetValue(key, out cachedUnit))
                {
                    return cachedUnit;
                }

                TranslationUnit translationUnit = direction.GetTranslationUnit(token);
                // Only TUs with a ResourceId are cached, so a null or id-less result is read again
                // the next time the same token is asked for.
                if (translationUnit != null && translationUnit.ResourceId != null)
                {
                    _translationUnitsByToken[key] = translationUnit;
                }

                return translationUnit;
            }

            /// <summary>
            /// Passes the current token together with the proposed texts, so the lookup can tell
            /// the TU being edited apart from other TUs with the same text.
            /// </summary>
            public bool TryFindExactDuplicate(
                string tmPath,
                PersistentObjectToken currentToken,
                string sourceText,
                string targetText,
                out PersistentObjectToken duplicateToken)
            {
                if (_duplicateLookupSession != null)
                {
                    return _duplicateLookupSession.TryFindExactDuplicate(
                        currentToken,
                        sourceText,
                        targetText,
                        out duplicateToken);
                }

                return TmCleanerFileBasedTmDuplicateLookup.TryFindExactDuplicate(
                    tmPath,
                    currentToken,
                    sourceText,
                    targetText,
                    out duplicateToken);
            }

            /// <summary>
            /// Used by the snapshot fallback to find a TU token from its source and target text
            /// alone.
            /// </summary>
            public bool TryFindExactMatch(
                string tmPath,
                string sourceText,
                string targetText,
                out PersistentObjectToken token)
            {
                if (_duplicateLookupSession != null)
                {
                    return _duplicateLookupSession.TryFindExactMatch(
                        sourceText,
                        targetText,
                        out token);
                }

                return TmCleanerFileBasedTmDuplicateLookup.TryFindExactMatch(
                    tmPath,
                    sourceText,
                    targetText,
                    out token);
            }

            /// <summary>
            /// Only the session needs releasing; the TU cache is dropped with the context.
            /// </summary>
            public void Dispose()
            {
                if (_duplicateLookupSession != null)
                {
                    _duplicateLookupSession.Dispose();
                }
            }
        }

        /// <summary>
        /// Page size for the forward scans through the language direction.
        /// </summary>
        private const int FallbackScanPageSize = 200;
        /// <summary>
        /// Caps how many id-bearing TUs one scan examines; at 200 per page, that is at most 10 full
        /// pages.
        /// </summary>
        private const int MaxFallbackScanTranslationUnits = 2000;

        /// <summary>
        /// Matches any tag-like markup: a '&lt;', an optional '/', then a name starting with a
        /// letter or a positive integer, then whitespace, '/' or '&gt;', and everything up to the
        /// next '&gt;'. For example "&lt;b&gt;", "&lt;/1&gt;" and "&lt;2/&gt;" match, while "a &lt;
        /// b" and "&lt;0&gt;" do not.
        /// </summary>
        private static readonly Regex MarkupRegex = new Regex(
            @"<\s*/?\s*(?:[A-Za-z][A-Za-z0-9_.:-]*|[1-9]\d*)(?=\s|/|>)[^>]*>",
            RegexOptions.Compiled);
        /// <summary>
        /// Accepts only numeric markers such as "&lt;1&gt;", "&lt;/3&gt;" or "&lt;4 /&gt;". It is
        /// used both to allow markup in proposed text and to count tag markers.
        /// </summary>
        private static readonly Regex TradosTagMarkerRegex = new Regex(
            @"<\s*/?\s*[1-9]\d*(?=\s|/|>)[^>]*>",
            RegexOptions.Compiled);

        /// <summary>
        /// A null operations list is treated as empty, and null entries are dropped before
        /// counting, so TotalCount and the progress total refer only to non-null changes. The
        /// progress callback fires once per row, after the row is added, with (rows done, total),
        /// and blocked rows count too.
        /// </summary>
        public TmCleanerWritePreviewResult BuildPreview(
            string tmPath,
            IReadOnlyList<TmCleanerPendingChange> operations,
            IReadOnlyDictionary<string, string> reviewStatesByOperationKey,
            Action<int, int> progressCallback = null)
        {
            TmCleanerWritePreviewResult previewResult = new TmCleanerWritePreviewResult();
            List<TmCleanerPendingChange> pendingOperations = operations == null
                ? new List<TmCleanerPendingChange>()
                : operations.Where(x => x != null).ToList();
            previewResult.TotalCount = pendingOperations.Count;

            ITranslationMemoryLanguageDirection direction = null;
            string directionError = null;
            // Any failure to open the TM or resolve its direction is kept as text instead of
            // thrown; each row then becomes Blocked with that text as its reason.
            try
            {
                if (string.IsNullOrWhiteSpace(tmPath) || !File.Exists(tmPath.Trim()))
                {
                    directionError = "TM file does not exist.";
                }
                else
                {
                    FileBasedTranslationMemory tm = new FileBasedTranslationMemory(tmPath.Trim());
                    direction = ResolveLanguageDirection(tm);
                }
            }
            catch (Exception exception)
            {
                directionError = exception.Message;
            }

            // The using block disposes the context's session even if an exception escapes the
            // loop.
            using (var previewContext = new TmCleanerWritePreviewContext(tmPath, direction))
            {
                for (var index = 0; index < pendingOperations.Count; index++)
                {
                    TmCleanerPendingChange operation = pendingOperations[index];
                    // The key is "id|guid|Action", with each part trimmed and Action written as
                    // its enum name, for example "42|<guid>|UpdateTarget". A review state is found
                    // only for dictionary keys built in exactly this form.
                    string operationKey = BuildOperationKey(operation.TuId, operation.TuGuid, operation.Action);
                    string reviewState;
                    // A missing dictionary or key yields an empty review state, which IsUnreviewed
                    // treats as unreviewed, so the row later rises to at least Medium.
                    if (reviewStatesByOperationKey == null || !reviewStatesByOperationKey.TryGetValue(operationKey, out reviewState))
                    {
                        reviewState = string.Empty;
                    }
                    // The row stores a clone of the operation, so changes made through the row do
                    // not reach the caller's object. Null texts become empty strings.
                    TmCleanerWritePreviewRow row = new TmCleanerWritePreviewRow
                    {
                        OperationKey = operationKey,
                        TuId = operation.TuId ?? string.Empty,
                        TuGuid = operation.TuGuid ?? string.Empty,
                        Action = operation.Action,
                        Operation = ClonePending(operation),
                        ReviewState = reviewState ?? string.Empty,
                        OriginalSource = operation.OriginalSource ?? string.Empty,
                        OriginalTarget = operation.OriginalTarget ?? string.Empty,
                        ProposedSource = operation.Source ?? string.Empty,
                        ProposedTarget = operation.Target ?? string.Empty,
                        FieldValuesJson = operation.FieldValuesJson ?? string.Empty
                    };

                    // Short-circuits TM access for every row when the TM could not be opened; the
                    // row is still added and progress is still reported.
                    if (!string.IsNullOrWhiteSpace(directionError) || direction == null)
                    {
                        SetRisk(row, TmCleanerWriteRiskLevel.Blocked, directionError);
                        previewResult.Rows.Add(row);
                        if (progressCallback != null)
                        {
                            progressCallback(index + 1, pendingOperations.Count);
                        }

                        continue;
                    }

                    PopulateRowFromTm(tmPath, direction, previewContext, row, operation);
                    previewResult.Rows.Add(row);
                    if (progressCallback != null)
                    {
                        progressCallback(index + 1, pendingOperations.Count);
                    }
                }
            }

            // Counts are computed from the finished rows. DeleteCount goes by action regardless of
            // risk, so a blocked delete is still counted, while WritableCount counts every row
            // whose level is not Blocked.
            previewResult.BlockedCount = previewResult.Rows.Count(x => x.RiskLevel == TmCleanerWriteRiskLevel.Blocked);
            previewResult.HighRiskCount = previewResult.Rows.Count(x => x.RiskLevel == TmCleanerWriteRiskLevel.High);
            previewResult.MediumRiskCount = previewResult.Rows.Count(x => x.RiskLevel == TmCleanerWriteRiskLevel.Medium);
            previewResult.LowRiskCount = previewResult.Rows.Count(x => x.RiskLevel == TmCleanerWriteRiskLevel.Low);
            previewResult.DeleteCount = previewResult.Rows.Count(x => x.Action == TmCleanerPendingAction.Delete);
            previewResult.WritableCount = previewResult.Rows.Count(x => x.RiskLevel != TmCleanerWriteRiskLevel.Blocked);
            return previewResult;
        }

        /// <summary>
        /// Validates the saved id and GUID, resolves the TU by token and then by snapshot text, and
        /// checks its identity. It records the TU's current texts and fields, applies the hard
        /// blocks (unsupported markup, or a proposed text that already exists in another TU), and
        /// finally grades risk. Each early return leaves the row Blocked with one reason.
        /// </summary>
        private static void PopulateRowFromTm(
            string tmPath,
            ITranslationMemoryLanguageDirection direction,
            TmCleanerWritePreviewContext previewContext,
            TmCleanerWritePreviewRow row,
            TmCleanerPendingChange operation)
        {
            int tuId;
            // The id must parse as an invariant-culture integer greater than zero. For example, "
            // 17 " passes, while "0", "-3" and "abc" block the row.
            if (!int.TryParse((operation.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tuId) || tuId <= 0)
            {
                SetRisk(row, TmCleanerWriteRiskLevel.Blocked, "内部 TU ID 无效。");
                return;
            }

            Guid tuGuid;
            // An all-zero GUID is rejected just like text that cannot be parsed.
            if (!Guid.TryParse((operation.TuGuid ?? string.Empty).Trim(), out tuGuid) || tuGuid == Guid.Empty)
            {
                SetRisk(row, TmCleanerWriteRiskLevel.Blocked, "TU GUID 无效。");
                return;
            }

            TranslationUnit translationUnit = null;
            bool resolvedBySnapshot = false;
            string tokenError = string.Empty;
            // A failed token read is not final: its message is kept only for the block reason used
            // if the snapshot search also fails.
            try
            {
                PersistentObjectToken token = new PersistentObjectToken(tuId, tuGuid);
                translationUnit = previewContext.GetTranslationUnit(direction, token);
            }
            catch (Exception exception)
            {
                tokenError = exception.Message;
            }

            // With false, the snapshot search looks for the original texts, which are what the TU
            // held when the change was saved.
            if (translationUnit == null || translationUnit.ResourceId == null)
            {
                int fallbackScanned;
                translationUnit = FindTranslationUnitBySnapshot(
                    tmPath,
                    direction,
                    previewContext,
                    operation,
                    false,
                    out fallbackScanned);
                if (translationUnit != null && translationUnit.ResourceId != null)
                {
                    resolvedBySnapshot = true;
                }
                else
                {
                    string tokenMessage = string.IsNullOrWhiteSpace(tokenError)
                        ? "TU 不存在或已被删除。"
                        : "读取当前 TU 失败：" + tokenError;
                    // The reason includes how many TUs the bounded scan examined. The count stays
                    // 0 when there were no snapshot texts to search for.
                    SetRisk(
                        row,
                        TmCleanerWriteRiskLevel.Blocked,
                        tokenMessage + " 已先按快照快速查找，再有限检查 " + fallbackScanned.ToString(CultureInfo.InvariantCulture) + " 条 TU，仍未找到。");
                    return;
                }
            }

            // A TU found by token must still carry the saved GUID; the same id with a different
            // GUID blocks the row.
            if (!resolvedBySnapshot && translationUnit.ResourceId.Guid != tuGuid)
            {
                SetRisk(row, TmCleanerWriteRiskLevel.Blocked, "当前 TU GUID 与保存清单不一致。");
                return;
            }

            // A TU found by snapshot with a different GUID is accepted only if its
            // whitespace-normalised texts still equal the original snapshot; a snapshot hit with
            // the saved GUID passes directly.
            if (resolvedBySnapshot
                && translationUnit.ResourceId.Guid != tuGuid
                && !TranslationUnitMatchesExpectedText(
                    translationUnit,
                    ResolveExpectedSource(operation, false),
                    ResolveExpectedTarget(operation, false)))
            {
                SetRisk(row, TmCleanerWriteRiskLevel.Blocked, "当前 TU GUID 与保存清单不一致，且快照内容不匹配。");
                return;
            }

            // The current texts come from Segment.ToString. CurrentTuChanged compares them
            // ordinally with the saved originals without normalising whitespace, so a
            // whitespace-only difference counts as changed here, unlike in the snapshot match.
            row.CurrentSource = SegmentToText(translationUnit.SourceSegment);
            row.CurrentTarget = SegmentToText(translationUnit.TargetSegment);
            row.CurrentFieldValuesJson = FileBasedTmAccessor.SerializeFieldValues(translationUnit);
            row.CurrentTuChanged = !string.Equals(row.CurrentSource, operation.OriginalSource ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(row.CurrentTarget, operation.OriginalTarget ?? string.Empty, StringComparison.Ordinal);

            List<string> reasons = new List<string>();
            // The markup check covers only the side being written. For UpdateTarget, markup in
            // operation.Source is never inspected.
            if (operation.Action == TmCleanerPendingAction.UpdateSource || operation.Action == TmCleanerPendingAction.UpdateBoth)
            {
                if (ContainsUnsupportedTagMarkup(operation.Source))
                {
                    SetRisk(row, TmCleanerWriteRiskLevel.Blocked, "源文包含不支持的标记文本。");
                    return;
                }
            }

            if (operation.Action == TmCleanerPendingAction.UpdateTarget || operation.Action == TmCleanerPendingAction.UpdateBoth)
            {
                if (ContainsUnsupportedTagMarkup(operation.Target))
                {
                    SetRisk(row, TmCleanerWriteRiskLevel.Blocked, "译文包含不支持的标记文本。");
                    return;
                }
            }

            // The duplicate check runs only when the write would actually change the TU. The
            // untouched side falls back to the current text: for UpdateTarget, the source is the
            // current source and the target is operation.Target. If both equal the current texts,
            // no lookup is made.
            if (operation.Action != TmCleanerPendingAction.Delete)
            {
                string proposedSource = ResolveProposedSource(operation, row.CurrentSource);
                string proposedTarget = ResolveProposedTarget(operation, row.CurrentTarget);
                if (!string.Equals(proposedSource, row.CurrentSource, StringComparison.Ordinal)
                    || !string.Equals(proposedTarget, row.CurrentTarget, StringComparison.Ordinal))
                {
                    PersistentObjectToken duplicateToken;
                    // A match blocks the row, and the reason text explains that writing would fold
                    // this TU into the existing one and suggests an explicit delete instead.
                    if (previewContext.TryFindExactDuplicate(
                        tmPath,
                        translationUnit.ResourceId,
                        proposedSource,
                        proposedTarget,
                        out duplicateToken))
                    {
                        SetRisk(
                            row,
                            TmCleanerWriteRiskLevel.Blocked,
                            "修改后的源文/译文已存在于 TU " + FormatToken(duplicateToken) + "；RWS 写回会把当前 TU 合并到已有 TU，导致原 TU 在 TM 列表中消失。请改用显式删除，或先确认要保留哪一条 TU。");
                        return;
                    }
                }
            }

            // Grading starts at Low. The delete, changed-snapshot and tag-count checks assign High
            // directly, while later checks go through MaxRisk and never lower the level. The
            // snapshot Medium comes first so that any later High overrides it. For example, a
            // reviewed, snapshot-resolved target update with the same tag count ends at Medium.
            TmCleanerWriteRiskLevel risk = TmCleanerWriteRiskLevel.Low;
            if (resolvedBySnapshot)
            {
                risk = TmCleanerWriteRiskLevel.Medium;
                reasons.Add("保存清单中的 TU token 已失效，已按 TU 快照重新读取；写回时会再次解析最新 token。");
            }

            if (operation.Action == TmCleanerPendingAction.Delete)
            {
                risk = TmCleanerWriteRiskLevel.High;
                reasons.Add("删除 TU。");
            }

            if (row.CurrentTuChanged)
            {
                risk = TmCleanerWriteRiskLevel.High;
                reasons.Add("当前 TU 已不同于加入保存清单时的快照。");
            }

            // Counts only numeric markers and raises risk only when the target is written. For
            // example, proposed "<1>a</1>" against current "a" is 2 against 0, giving High for
            // UpdateTarget.
            if (TagMarkerCount(operation.Target) != TagMarkerCount(row.CurrentTarget))
            {
                if (operation.Action == TmCleanerPendingAction.UpdateTarget || operation.Action == TmCleanerPendingAction.UpdateBoth)
                {
                    risk = TmCleanerWriteRiskLevel.High;
                    reasons.Add("译文 Tag 数量变化。");
                }
            }

            if (operation.Action == TmCleanerPendingAction.UpdateSource || operation.Action == TmCleanerPendingAction.UpdateBoth)
            {
                risk = MaxRisk(risk, TmCleanerWriteRiskLevel.Medium);
                reasons.Add("涉及源文修改。");
            }

            // An empty state or one containing any of the listed substrings raises the row to at
            // least Medium.
            if (IsUnreviewed(row.ReviewState))
            {
                risk = MaxRisk(risk, TmCleanerWriteRiskLevel.Medium);
                reasons.Add("保存清单复查尚未通过。");
            }

            // Compares operation.Target with the saved original target rather than the current
            // one, and does so for every action.
            if (TargetLengthChangedStrongly(operation.OriginalTarget, operation.Target))
            {
                risk = MaxRisk(risk, TmCleanerWriteRiskLevel.Medium);
                reasons.Add("译文长度变化明显。");
            }

            // Reached only when no rule fired, which means the risk is still Low.
            if (reasons.Count == 0)
            {
                reasons.Add("仅写回低风险译文修改。");
            }

            // All collected reasons are joined into one space-separated string.
            SetRisk(row, risk, string.Join(" ", reasons));
        }

        /// <summary>
        /// Scans forward from the start of the TM, over at most MaxFallbackScanTranslationUnits
        /// id-bearing TUs, for the first TU other than currentToken whose texts match. A read
        /// error, empty page, short page or reaching the cap returns false.
        /// </summary>
        private static bool TryFindExistingDuplicateByText(
            ITranslationMemoryLanguageDirection direction,
            PersistentObjectToken currentToken,
            string expectedSource,
            string expectedTarget,
            out PersistentObjectToken duplicateToken,
            out int scanned)
        {
            duplicateToken = null;
            scanned = 0;
            if (direction == null || currentToken == null)
            {
                return false;
            }

            // Two blank texts can never match, so the scan is skipped.
            if (string.IsNullOrWhiteSpace(expectedSource) && string.IsNullOrWhiteSpace(expectedTarget))
            {
                return false;
            }

            // A fresh iterator starts at the first TU, and each GetTranslationUnits call advances
            // it through the ref parameter.
            var iterator = new RegularIterator(FallbackScanPageSize)
            {
                Forward = true
            };

            while (scanned < MaxFallbackScanTranslationUnits)
            {
                TranslationUnit[] page;
                try
                {
                    page = direction.GetTranslationUnits(ref iterator);
                }
                catch
                {
                    return false;
                }

                if (page == null || page.Length == 0)
                {
                    return false;
                }

                foreach (TranslationUnit candidate in page)
                {
                    if (candidate == null || candidate.ResourceId == null)
                    {
                        continue;
                    }

                    scanned++;
                    // The current TU counts toward the cap but is never reported as its own
                    // duplicate.
                    if (SameToken(candidate.ResourceId, currentToken))
                    {
                        if (scanned >= MaxFallbackScanTranslationUnits)
                        {
                            break;
                        }

                        continue;
                    }

                    if (TranslationUnitMatchesExpectedText(candidate, expectedSource, expectedTarget))
                    {
                        duplicateToken = candidate.ResourceId;
                        return true;
                    }

                    if (scanned >= MaxFallbackScanTranslationUnits)
                    {
                        break;
                    }
                }

                // A page shorter than the page size means the end of the TM was reached.
                if (page.Length < FallbackScanPageSize)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a TU in two stages. First, an exact text lookup through the context, followed
        /// by a read by token; exceptions there are swallowed so the scan still runs. Second, a
        /// bounded forward scan that returns a text match with the expected id or GUID at once, or
        /// otherwise only a text match that was the single one seen. scanned stays 0 when the first
        /// stage succeeds.
        /// </summary>
        private static TranslationUnit FindTranslationUnitBySnapshot(
            string tmPath,
            ITranslationMemoryLanguageDirection direction,
            TmCleanerWritePreviewContext previewContext,
            TmCleanerPendingChange operation,
            bool useProposedValues,
            out int scanned)
        {
            scanned = 0;
            if (direction == null || operation == null)
            {
                return null;
            }

            // With useProposedValues true, the side being updated uses its new text. With false,
            // the originals are used, falling back to the proposed text when an original is blank.
            string expectedSource = ResolveExpectedSource(operation, useProposedValues);
            string expectedTarget = ResolveExpectedTarget(operation, useProposedValues);
            if (string.IsNullOrWhiteSpace(expectedSource) && string.IsNullOrWhiteSpace(expectedTarget))
            {
                return null;
            }

            PersistentObjectToken textToken;
            if (previewContext.TryFindExactMatch(tmPath, expectedSource, expectedTarget, out textToken) && textToken != null)
            {
                try
                {
                    TranslationUnit textMatch = previewContext.GetTranslationUnit(direction, textToken);
                    if (textMatch != null && textMatch.ResourceId != null)
                    {
                        return textMatch;
                    }
                }
                catch
                {
                }
            }

            int expectedId;
            // If parsing fails, expectedId stays 0 and the id comparison is disabled.
            int.TryParse((operation.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedId);
            Guid expectedGuid;
            bool hasExpectedGuid = Guid.TryParse((operation.TuGuid ?? string.Empty).Trim(), out expectedGuid) && expectedGuid != Guid.Empty;

            TranslationUnit sameTextMatch = null;
            int sameTextMatchCount = 0;

            var iterator = new RegularIterator(FallbackScanPageSize)
            {
                Forward = true
            };

            while (scanned < MaxFallbackScanTranslationUnits)
            {
                TranslationUnit[] page;
                try
                {
                    page = direction.GetTranslationUnits(ref iterator);
                }
                catch
                {
                    break;
                }

                if (page == null || page.Length == 0)
                {
                    break;
                }

                foreach (TranslationUnit candidate in page)
                {
                    if (candidate == null || candidate.ResourceId == null)
                    {
                        continue;
                    }

                    scanned++;
                    if (!TranslationUnitMatchesExpectedText(candidate, expectedSource, expectedTarget))
                    {
                        if (scanned >= MaxFallbackScanTranslationUnits)
                        {
                            break;
                        }

                        continue;
                    }

                    // Either an equal id or an equal GUID is enough to return the candidate
                    // immediately.
                    if ((expectedId > 0 && candidate.ResourceId.Id == expectedId)
                        || (hasExpectedGuid && candidate.ResourceId.Guid == expectedGuid))
                    {
                        return candidate;
                    }

                    // The first text match is remembered, and any further match clears it. Two or
                    // more matches therefore leave null, even if a third one appears later.
                    sameTextMatchCount++;
                    if (sameTextMatchCount == 1)
                    {
                        sameTextMatch = candidate;
                    }
                    else
                    {
                        sameTextMatch = null;
                    }

                    if (scanned >= MaxFallbackScanTranslationUnits)
                    {
                        break;
                    }
                }

                if (page.Length < FallbackScanPageSize)
                {
                    break;
                }
            }

            // Ambiguous or missing results return null, which makes the caller block the row.
            if (sameTextMatchCount == 1)
            {
                return sameTextMatch;
            }

            return null;
        }

        /// <summary>
        /// A blank expected side is ignored, and if both sides are blank there is never a match.
        /// Comparison is case-sensitive after normalising whitespace, so "Hello  world\n" equals
        /// "Hello world".
        /// </summary>
        private static bool TranslationUnitMatchesExpectedText(
            TranslationUnit unit,
            string expectedSource,
            string expectedTarget)
        {
            if (unit == null)
            {
                return false;
            }

            bool hasExpectedSource = !string.IsNullOrWhiteSpace(expectedSource);
            bool hasExpectedTarget = !string.IsNullOrWhiteSpace(expectedTarget);
            if (!hasExpectedSource && !hasExpectedTarget)
            {
                return false;
            }

            if (hasExpectedSource
                && !string.Equals(
                    NormalizeComparable(SegmentToText(unit.SourceSegment)),
                    NormalizeComparable(expectedSource),
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (hasExpectedTarget
                && !string.Equals(
                    NormalizeComparable(SegmentToText(unit.TargetSegment)),
                    NormalizeComparable(expectedTarget),
                    StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For example, a blank OriginalSource of " " with Source "abc" returns "abc", so a change
        /// with no saved original can still be searched by its proposed text.
        /// </summary>
        private static string ResolveExpectedSource(
            TmCleanerPendingChange operation,
            bool useProposedValues)
        {
            if (operation == null)
            {
                return string.Empty;
            }

            if (useProposedValues
                && (operation.Action == TmCleanerPendingAction.UpdateSource
                    || operation.Action == TmCleanerPendingAction.UpdateBoth))
            {
                return operation.Source ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(operation.OriginalSource)
                ? operation.Source ?? string.Empty
                : operation.OriginalSource ?? string.Empty;
        }

        private static string ResolveExpectedTarget(
            TmCleanerPendingChange operation,
            bool useProposedValues)
        {
            if (operation == null)
            {
                return string.Empty;
            }

            if (useProposedValues
                && (operation.Action == TmCleanerPendingAction.UpdateTarget
                    || operation.Action == TmCleanerPendingAction.UpdateBoth))
            {
                return operation.Target ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(operation.OriginalTarget)
                ? operation.Target ?? string.Empty
                : operation.OriginalTarget ?? string.Empty;
        }

        /// <summary>
        /// Delete and UpdateTarget keep the current source, so only the written side differs in the
        /// duplicate check.
        /// </summary>
        private static string ResolveProposedSource(TmCleanerPendingChange operation, string currentSource)
        {
            if (operation == null)
            {
                return currentSource ?? string.Empty;
            }

            if (operation.Action == TmCleanerPendingAction.UpdateSource || operation.Action == TmCleanerPendingAction.UpdateBoth)
            {
                return operation.Source ?? string.Empty;
            }

            return currentSource ?? string.Empty;
        }

        /// <summary>
        /// Mirrors ResolveProposedSource for the target side: only UpdateTarget and UpdateBoth
        /// replace the current target.
        /// </summary>
        private static string ResolveProposedTarget(TmCleanerPendingChange operation, string currentTarget)
        {
            if (operation == null)
            {
                return currentTarget ?? string.Empty;
            }

            if (operation.Action == TmCleanerPendingAction.UpdateTarget || operation.Action == TmCleanerPendingAction.UpdateBoth)
            {
                return operation.Target ?? string.Empty;
            }

            return currentTarget ?? string.Empty;
        }

        /// <summary>
        /// Collapses each run of whitespace into one space and trims the ends, for example "a \t\n
        /// b " becomes "a b".
        /// </summary>
        private static string NormalizeComparable(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        private static bool SameToken(PersistentObjectToken left, PersistentObjectToken right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return left.Id == right.Id
                && left.Guid == right.Guid;
        }

        /// <summary>
        /// The "D" format writes the GUID as hyphenated hex, giving keys such as "42|" followed by
        /// that GUID. The same form appears in block messages.
        /// </summary>
        private static string FormatToken(PersistentObjectToken token)
        {
            if (token == null)
            {
                return string.Empty;
            }

            return token.Id.ToString(CultureInfo.InvariantCulture) + "|" + token.Guid.ToString("D");
        }

        /// <summary>
        /// Returns true for text containing the internal placeholder prefix (in any case), or any
        /// tag-like markup that is not entirely a numeric marker. For example,
        /// "&lt;b&gt;x&lt;/b&gt;" returns true, "&lt;1&gt;x&lt;/1&gt;" returns false, and plain "a
        /// &lt; b" returns false.
        /// </summary>
        private static bool ContainsUnsupportedTagMarkup(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            const string internalPlaceholderPrefix = "[[TAG";
            if (value.IndexOf(internalPlaceholderPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            foreach (Match match in MarkupRegex.Matches(value))
            {
                string markup = (match.Value ?? string.Empty).Trim();
                // IsMatch alone would accept markup that merely contains a numeric marker
                // somewhere inside it. Requiring the match to equal the whole markup string rules
                // that out.
                if (!TradosTagMarkerRegex.IsMatch(markup)
                    || !string.Equals(TradosTagMarkerRegex.Match(markup).Value, markup, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both trimmed lengths must be at least 10 before the ratio is checked. For example, 20 to
        /// 40 gives 2.0 and returns true, 20 to 39 returns false, and 8 to 100 returns false
        /// because the old text is short.
        /// </summary>
        private static bool TargetLengthChangedStrongly(string oldTarget, string newTarget)
        {
            int oldLength = (oldTarget ?? string.Empty).Trim().Length;
            int newLength = (newTarget ?? string.Empty).Trim().Length;
            if (oldLength < 10 || newLength < 10)
            {
                return false;
            }

            double ratio = (double)newLength / oldLength;
            return ratio >= 2.0 || ratio <= 0.5;
        }

        /// <summary>
        /// Matching uses case-insensitive substrings, so an empty state or any value containing
        /// "None", "Checking" or the listed character counts as unreviewed.
        /// </summary>
        private static bool IsUnreviewed(string reviewState)
        {
            string value = reviewState ?? string.Empty;
            return value.Length == 0
                || value.IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Checking", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("未", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Picks the level with the larger underlying integer value.
        /// </summary>
        private static TmCleanerWriteRiskLevel MaxRisk(TmCleanerWriteRiskLevel left, TmCleanerWriteRiskLevel right)
        {
            return (TmCleanerWriteRiskLevel)Math.Max((int)left, (int)right);
        }

        /// <summary>
        /// Counts only numeric markers, so "&lt;b&gt;" adds nothing while "&lt;1&gt;x&lt;/1&gt;"
        /// counts 2.
        /// </summary>
        private static int TagMarkerCount(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            return TradosTagMarkerRegex.Matches(value).Count;
        }

        /// <summary>
        /// Overwrites any earlier level and reason; a null reason is stored as empty.
        /// </summary>
        private static void SetRisk(
            TmCleanerWritePreviewRow row,
            TmCleanerWriteRiskLevel risk,
            string reason)
        {
            row.RiskLevel = risk;
            row.RiskReason = reason ?? string.Empty;
        }

        /// <summary>
        /// A null segment gives empty text, so comparisons treat a missing segment like an empty
        /// one.
        /// </summary>
        private static string SegmentToText(Sdl.LanguagePlatform.Core.Segment segment)
        {
            return segment == null ? string.Empty : segment.ToString();
        }

        /// <summary>
        /// The action part comes from the enum's ToString, so the key uses the member name rather
        /// than its number.
        /// </summary>
        private static string BuildOperationKey(string tuId, string tuGuid, TmCleanerPendingAction action)
        {
            return (tuId ?? string.Empty).Trim()
                   + "|"
                   + (tuGuid ?? string.Empty).Trim()
                   + "|"
                   + action;
        }

        /// <summary>
        /// Builds a new object field by field. Null strings become empty, while status and
        /// timestamp values are copied as they are. A null source gives a default instance.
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
        /// Prefers the TM's own direction, then the first supported direction. The exception thrown
        /// when neither exists is caught by BuildPreview and becomes the block reason for every
        /// row.
        /// </summary>
        private static ITranslationMemoryLanguageDirection ResolveLanguageDirection(FileBasedTranslationMemory tm)
        {
            if (tm.LanguageDirection != null)
            {
                return tm.LanguageDirection;
            }

            if (tm.SupportedLanguageDirections != null && tm.SupportedLanguageDirections.Count > 0)
            {
                ITranslationMemoryLanguageDirection direction = tm.GetLanguageDirection(tm.SupportedLanguageDirections[0]);
                if (direction != null)
                {
                    return direction;
                }
            }

            throw new InvalidOperationException("Unable to resolve TM language direction.");
        }
    }
}
