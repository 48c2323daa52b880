/*
 * Applies reviewed TM Cleaner changes to a file-based Trados translation memory. Each pending
 * change names a translation unit by numeric id and GUID, carries the source and target text seen
 * at review, and asks to update the source, the target or both, or to delete the unit. Save opens
 * the TM for writing, resolves one language direction and runs every change on its own, so a
 * rejection or an exception becomes a skipped item with a reason instead of stopping the batch.
 * Before writing, a unit is found by token or by a bounded text scan, checked against its reviewed
 * snapshot, and rebuilt so numeric tag markers map onto its native tags. After writing, it is
 * reloaded and compared, and the backup copy is restored if that check fails; the TM file is saved
 * once, at the end, and only if some change reached it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerTmWriteService : ITmCleanerTmWriteService
    {
        /// <summary>
        /// Page size for snapshot scans. With the cap below, a scan reads at most ten full pages of
        /// 200 units.
        /// </summary>
        private const int FallbackScanPageSize = 200;
        /// <summary>
        /// Upper bound on units counted by a snapshot scan, so recovery in a large TM stays bounded
        /// and may miss units that lie beyond the first 2000.
        /// </summary>
        private const int MaxFallbackScanTranslationUnits = 2000;
        /// <summary>
        /// Matches any angle-bracket tag whose name starts with a letter or is a positive integer,
        /// with an optional closing slash and attributes, such as "&lt;b&gt;", "&lt;/x:y&gt;",
        /// "&lt;1&gt;" or "&lt;2 id='a'/&gt;". A bare "&lt;" followed by a space, as in "a &lt; b",
        /// does not match.
        /// </summary>
        private static readonly Regex MarkupRegex = new Regex(
            @"<\s*/?\s*(?:[A-Za-z][A-Za-z0-9_.:-]*|[1-9]\d*)(?=\s|/|>)[^>]*>",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches only numeric tag markers such as "&lt;1&gt;", "&lt;/1&gt;" or "&lt;3/&gt;". The
        /// number must not start with zero, so "&lt;0&gt;" and "&lt;01&gt;" are not markers.
        /// </summary>
        private static readonly Regex TradosTagMarkerRegex = new Regex(
            @"<\s*/?\s*[1-9]\d*(?=\s|/|>)[^>]*>",
            RegexOptions.Compiled);

        /// <summary>
        /// Runs every change against the TM at tmPath and returns counts, saved and deleted ids,
        /// and skipped items. A blank or missing path throws before anything is opened; a null
        /// operations sequence gives an empty batch.
        /// </summary>
        public TmCleanerTmWriteResult Save(string tmPath, IEnumerable<TmCleanerPendingChange> operations, string changedBy)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                throw new InvalidOperationException("TM path is required.");
            }

            var normalizedTmPath = tmPath.Trim();
            if (!File.Exists(normalizedTmPath))
            {
                throw new InvalidOperationException("TM file does not exist: " + normalizedTmPath);
            }

            // Null entries are dropped before counting, so Attempted counts only real operations.
            var operationList = operations == null ? new List<TmCleanerPendingChange>() : operations.Where(x => x != null).ToList();
            var result = new TmCleanerTmWriteResult
            {
                Attempted = operationList.Count
            };

            // Opening throws for a read-only TM or one without update support, so nothing is
            // attempted on such a file.
            var tm = OpenWritableTm(normalizedTmPath);
            // Sets the TM user before any update, so writes made through the direction can carry
            // the reviewer name as well as the per-unit system fields.
            ApplyTmUserName(tm, changedBy);

            // One direction serves every operation in the batch; failure to find one throws and
            // ends the whole call.
            var direction = ResolveLanguageDirection(tm);
            var hasSuccessfulMutation = false;
            foreach (var operation in operationList)
            {
                // Any exception escaping one operation is recorded as an ApiError skip, so later
                // operations still run.
                try
                {
                    ProcessOperation(normalizedTmPath, direction, operation, changedBy, result, ref hasSuccessfulMutation);
                }
                catch (Exception ex)
                {
                    AddSkipped(result, operation, TmCleanerSkipReason.ApiError, ex.Message);
                }
            }

            // The flag is set as soon as an update or delete was accepted by the TM, even if its
            // verification later failed and a restore ran, so those writes are still persisted; a
            // batch where nothing reached the TM leaves the file untouched.
            if (hasSuccessfulMutation)
            {
                tm.Save();
            }

            // SkippedCount is taken from the list once at the end, since skips are added from many
            // places during processing.
            result.SkippedCount = result.SkippedItems.Count;
            result.Message = BuildSummaryMessage(result, changedBy);
            return result;
        }

        /// <summary>
        /// Opens the file-based TM and refuses it unless it can be written. Constructor failures
        /// are wrapped with the path so the caller sees which file failed, keeping the original
        /// exception as inner.
        /// </summary>
        private static FileBasedTranslationMemory OpenWritableTm(string tmPath)
        {
            FileBasedTranslationMemory tm;
            try
            {
                tm = new FileBasedTranslationMemory(tmPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to open TM: " + tmPath, ex);
            }

            if (tm == null)
            {
                throw new InvalidOperationException("TM open returned null: " + tmPath);
            }

            if (tm.IsReadOnly)
            {
                throw new InvalidOperationException("TM is read-only: " + tmPath);
            }

            if (!tm.SupportsUpdate)
            {
                throw new InvalidOperationException("TM does not support update operations: " + tmPath);
            }

            return tm;
        }

        /// <summary>
        /// Prefers the TM's own language direction; otherwise looks up the first entry of the
        /// supported directions. Throws when neither yields a direction.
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
                var lookedUp = tm.GetLanguageDirection(first);
                if (lookedUp != null)
                {
                    return lookedUp;
                }
            }

            throw new InvalidOperationException("Unable to resolve TM language direction.");
        }

        /// <summary>
        /// Validates one change and routes it to an update or delete. The checks run in order: id,
        /// GUID, locate the unit, then compare its current text with the reviewed snapshot; the
        /// first failure adds one skip and returns.
        /// </summary>
        private static void ProcessOperation(
            string tmPath,
            ITranslationMemoryLanguageDirection direction,
            TmCleanerPendingChange operation,
            string changedBy,
            TmCleanerTmWriteResult result,
            ref bool hasSuccessfulMutation)
        {
            int tuId;
            // TuId must parse as an integer greater than zero; "0", "-3" or "abc" are all rejected
            // here.
            if (!TryParseTuId(operation.TuId, out tuId))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.InvalidTuId, "TuId must be a positive integer.");
                return;
            }

            var rawGuid = (operation.TuGuid ?? string.Empty).Trim();
            Guid guid;
            if (!Guid.TryParse(rawGuid, out guid))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.InvalidTuGuid, "TuGuid must be a valid GUID.");
                return;
            }

            // The saved token is the first lookup key; if it no longer finds the unit, resolution
            // falls back to a text scan using the reviewed snapshot.
            var originalToken = new PersistentObjectToken(tuId, guid);
            string resolveDetail;
            var existing = ResolveExistingTranslationUnit(tmPath, direction, operation, originalToken, out resolveDetail);
            if (existing == null)
            {
                AddSkipped(result, operation, TmCleanerSkipReason.TuNotFound, "Translation unit was not found by saved token or snapshot." + resolveDetail);
                return;
            }

            var currentSource = SegmentToText(existing.SourceSegment);
            var currentTarget = SegmentToText(existing.TargetSegment);
            // Stale-review guard: the unit's current text must equal the reviewed originals
            // exactly, case and whitespace included. A null original counts as empty, so it only
            // matches a unit whose text is empty.
            if (!string.Equals(currentSource, operation.OriginalSource ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(currentTarget, operation.OriginalTarget ?? string.Empty, StringComparison.Ordinal))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "TU content changed since review, or its original snapshot is missing. Reload and review before writing.");
                return;
            }

            switch (operation.Action)
            {
                case TmCleanerPendingAction.UpdateSource:
                    ExecuteUpdate(tmPath, direction, operation, existing, changedBy, true, false, result, ref hasSuccessfulMutation);
                    break;
                case TmCleanerPendingAction.UpdateTarget:
                    ExecuteUpdate(tmPath, direction, operation, existing, changedBy, false, true, result, ref hasSuccessfulMutation);
                    break;
                case TmCleanerPendingAction.UpdateBoth:
                    ExecuteUpdate(tmPath, direction, operation, existing, changedBy, true, true, result, ref hasSuccessfulMutation);
                    break;
                case TmCleanerPendingAction.Delete:
                    // The token of the unit actually found is preferred, so a unit recovered by
                    // snapshot under a different token is deleted by that token.
                    ExecuteDelete(direction, operation, existing.ResourceId ?? originalToken, result, ref hasSuccessfulMutation);
                    break;
                default:
                    AddSkipped(result, operation, TmCleanerSkipReason.UnsupportedAction, "Unsupported pending action.");
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the requested segments on a copy of the existing unit, validates the copy,
        /// writes it with a masked update, then reloads and verifies it. Every check that fails
        /// adds one skip and returns; only after the TM accepts the write is hasSuccessfulMutation
        /// set, and a failed verification triggers a restore of the original unit.
        /// </summary>
        private static void ExecuteUpdate(
            string tmPath,
            ITranslationMemoryLanguageDirection direction,
            TmCleanerPendingChange operation,
            TranslationUnit existing,
            string changedBy,
            bool updateSource,
            bool updateTarget,
            TmCleanerTmWriteResult result,
            ref bool hasSuccessfulMutation)
        {
            // Rejects text with non-numeric markup or numeric markers that cannot be mapped to
            // tags in either segment, before any copy or TM call is made. The target check uses
            // the target as primary template and the source as fallback.
            if (updateSource && ContainsUnsupportedTagMarkup(operation.Source, existing.SourceSegment, existing.TargetSegment))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.TaggedSource, "Source contains unsupported tag markup.");
                return;
            }

            if (updateTarget && ContainsUnsupportedTagMarkup(operation.Target, existing.TargetSegment, existing.SourceSegment))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.TaggedTarget, "Target contains unsupported tag markup.");
                return;
            }

            var tuId = existing.ResourceId;
            if (tuId == null)
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "Translation unit token is null.");
                return;
            }

            var hasChanges = false;
            // The copy starts from the existing unit so fields and tags not touched here carry
            // over; the token is assigned again so the update targets the same unit.
            var updated = new TranslationUnit(existing)
            {
                ResourceId = tuId
            };

            if (updateSource)
            {
                var sourceText = operation.Source ?? string.Empty;
                // A segment is rebuilt when its text differs, or when the text is equal but
                // carries markers the segment does not hold as tags, so a matching-text unit with
                // missing tags is still repaired.
                if (!string.Equals(SegmentToText(existing.SourceSegment), sourceText, StringComparison.Ordinal) ||
                    NeedsTagStructureRepair(existing.SourceSegment, sourceText))
                {
                    string preparedSource;
                    string taggedError;
                    // The text is first prepared against the existing segment's text by the native
                    // tag text service; only the prepared text is turned into a segment.
                    if (!TryPrepareTaggedTextForWrite("source", existing.SourceSegment, sourceText, out preparedSource, out taggedError))
                    {
                        AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "Source segment tag validation failed: " + taggedError);
                        return;
                    }

                    Segment sourceSegment;
                    string buildError;
                    // The source is built on its own segment's tags first, with the target segment
                    // as a second template for tag lookup.
                    if (!TryBuildSegment(existing.SourceSegment, existing.TargetSegment, preparedSource, out sourceSegment, out buildError))
                    {
                        AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "Source segment build failed: " + buildError);
                        return;
                    }

                    updated.SourceSegment = sourceSegment;
                    hasChanges = true;
                }
            }

            if (updateTarget)
            {
                var targetText = operation.Target ?? string.Empty;
                if (!string.Equals(SegmentToText(existing.TargetSegment), targetText, StringComparison.Ordinal) ||
                    NeedsTagStructureRepair(existing.TargetSegment, targetText))
                {
                    string preparedTarget;
                    string taggedError;
                    if (!TryPrepareTaggedTextForWrite("target", existing.TargetSegment, targetText, out preparedTarget, out taggedError))
                    {
                        AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "Target segment tag validation failed: " + taggedError);
                        return;
                    }

                    Segment targetSegment;
                    string buildError;
                    if (!TryBuildSegment(existing.TargetSegment, existing.SourceSegment, preparedTarget, out targetSegment, out buildError))
                    {
                        AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "Target segment build failed: " + buildError);
                        return;
                    }

                    updated.TargetSegment = targetSegment;
                    hasChanges = true;
                }
            }

            // Sets the change date even when no text changed. With a user name present, this alone
            // is enough to go on and write a metadata-only update.
            ApplyChangedBy(updated, changedBy);

            if (!hasChanges && string.IsNullOrWhiteSpace(changedBy))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "No content or metadata change was requested.");
                return;
            }

            // The written tag signature of both segments must stay exactly as before: same tag
            // types, anchors, alignment anchors, hide flags, ids and text equivalents, in the same
            // order. Text edits may move text around tags but may not add, drop or reorder tags.
            var updateError = ValidateUpdatedSegmentTagSignatures(existing, updated);
            if (!string.IsNullOrWhiteSpace(updateError))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, updateError);
                return;
            }

            var preError = ValidateTranslationUnitForWrite(updated, "pre-update");
            if (!string.IsNullOrWhiteSpace(preError))
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, preError);
                return;
            }

            PersistentObjectToken duplicateAfterUpdate;
            // Only checked when text changed. If another unit already holds the exact new source
            // and target pair, the write is refused, as the skip message explains.
            if (hasChanges && TmCleanerFileBasedTmDuplicateLookup.TryFindExactDuplicate(
                    tmPath,
                    updated.ResourceId,
                    SegmentToText(updated.SourceSegment),
                    SegmentToText(updated.TargetSegment),
                    out duplicateAfterUpdate))
            {
                AddSkipped(
                    result,
                    operation,
                    TmCleanerSkipReason.ValidationFailed,
                    "Update would create the same source/target as existing TU " + FormatToken(duplicateAfterUpdate) + ". RWS may merge the update and remove the original TU; use explicit Delete if this duplicate should be removed.");
                return;
            }

            ImportResult[] updateResult;
            try
            {
                // A single-element mask of true asks the TM to apply the update to this one unit.
                updateResult = direction.UpdateTranslationUnitsMasked(new[] { updated }, new[] { true });
            }
            catch (Exception ex)
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ApiError, "UpdateTranslationUnitsMasked failed: " + ex.Message);
                return;
            }

            // Only the first import result is inspected; Overwrite, Merge or Delete count as
            // accepted, anything else is reported as a rejection.
            var updateFailure = GetUpdateError(updateResult);
            if (!string.IsNullOrWhiteSpace(updateFailure))
            {
                AddSkipped(
                    result,
                    operation,
                    TmCleanerSkipReason.ValidationFailed,
                    "UpdateTranslationUnitsMasked rejected TU " + FormatToken(tuId) + ": " + updateFailure);
                return;
            }

            // From here the TM has been changed, so the final save must run whatever verification
            // decides.
            hasSuccessfulMutation = true;
            // The TM may report a different token for the stored unit; that token is tried first
            // during verification.
            var acceptedToken = ResolveAcceptedToken(updateResult, tuId);
            PersistentObjectToken verifiedToken;
            var verifyError = VerifyUpdatedTranslationUnit(tmPath, direction, tuId, acceptedToken, operation, updated, updateSource, updateTarget, out verifiedToken);
            if (!string.IsNullOrWhiteSpace(verifyError))
            {
                // On failed verification the original unit is written back, and the restore
                // outcome is appended to the skip detail.
                var rollbackDetail = TryRestoreTranslationUnit(direction, existing);
                AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "Update verification failed: " + verifyError + rollbackDetail);
                return;
            }

            result.SavedCount++;
            // Records the token that passed verification, else the accepted token, else the
            // original one; duplicates are ignored.
            AddDistinct(result.SavedTuIds, FormatToken(verifiedToken ?? acceptedToken ?? tuId));
            AddDistinct(result.SavedOperationKeys, BuildOperationKey(operation));
        }

        /// <summary>
        /// Deletes the unit by token and then checks it is really gone. A false result from the TM
        /// is reported as not found, and a unit still readable after deletion is reported as a
        /// failed verification even though the flag is already set for saving.
        /// </summary>
        private static void ExecuteDelete(
            ITranslationMemoryLanguageDirection direction,
            TmCleanerPendingChange operation,
            PersistentObjectToken token,
            TmCleanerTmWriteResult result,
            ref bool hasSuccessfulMutation)
        {
            bool deleted;
            try
            {
                deleted = direction.DeleteTranslationUnit(token);
            }
            catch (Exception ex)
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ApiError, "DeleteTranslationUnit failed: " + ex.Message);
                return;
            }

            if (!deleted)
            {
                AddSkipped(result, operation, TmCleanerSkipReason.TuNotFound, "Delete failed because translation unit was not found.");
                return;
            }

            hasSuccessfulMutation = true;
            // Any read failure during this check counts as gone, because the lookup helper turns
            // exceptions into null.
            if (TryGetTranslationUnit(direction, token) != null)
            {
                AddSkipped(result, operation, TmCleanerSkipReason.ValidationFailed, "Delete verification failed: translation unit still exists after DeleteTranslationUnit.");
                return;
            }

            result.DeletedCount++;
            AddDistinct(result.DeletedTuIds, FormatToken(token));
            AddDistinct(result.DeletedOperationKeys, BuildOperationKey(operation));
        }

        /// <summary>
        /// Finds the unit for an operation, first by its saved token, then by scanning for the
        /// reviewed original text. The detail string gathers why the direct read failed and how
        /// many units the scan read, with a leading space so it can be appended to a skip message.
        /// </summary>
        private static TranslationUnit ResolveExistingTranslationUnit(
            string tmPath,
            ITranslationMemoryLanguageDirection direction,
            TmCleanerPendingChange operation,
            PersistentObjectToken token,
            out string detail)
        {
            detail = string.Empty;
            try
            {
                var loaded = direction.GetTranslationUnit(token);
                // A loaded unit without a token is treated as not found, because later steps need
                // its token to write or delete it.
                if (loaded != null && loaded.ResourceId != null)
                {
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                detail = " Direct token read failed: " + ex.Message;
            }

            int scanned;
            // The scan matches the reviewed originals, not the proposed new text, since the TM
            // still holds the old content at this point.
            var snapshotMatch = FindTranslationUnitBySnapshot(tmPath, direction, operation, false, out scanned);
            if (snapshotMatch != null && snapshotMatch.ResourceId != null)
            {
                detail += " Recovered by TU snapshot after fast lookup and bounded scan of " + scanned.ToString(CultureInfo.InvariantCulture) + " TU(s).";
                return snapshotMatch;
            }

            detail += " Snapshot recovery used fast lookup and bounded scan of " + scanned.ToString(CultureInfo.InvariantCulture) + " TU(s).";
            return null;
        }

        /// <summary>
        /// Text form of a segment used for every comparison in this class; a null segment, or a
        /// null ToString result, becomes an empty string.
        /// </summary>
        private static string SegmentToText(Segment segment)
        {
            return segment == null ? string.Empty : segment.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Builds the segment to write from text. Text without numeric markers becomes one plain
        /// text element in the template's culture. Text with markers maps each marker to a tag from
        /// the template; if that fails, the other segment of the unit is tried as template and the
        /// result takes the primary template's culture, while the reported error stays the one from
        /// the primary attempt.
        /// </summary>
        private static bool TryBuildSegment(Segment template, Segment fallbackTagTemplate, string text, out Segment segment, out string error)
        {
            if (ContainsTradosTagMarkers(text))
            {
                if (TryBuildTaggedSegment(template, text, out segment, out error))
                {
                    return true;
                }

                var primaryError = error;
                // The fallback is skipped when it is missing or is the very same segment object,
                // since the result would be identical.
                if (fallbackTagTemplate != null && !ReferenceEquals(template, fallbackTagTemplate) && TryBuildTaggedSegment(fallbackTagTemplate, text, out segment, out error))
                {
                    ApplySegmentCulture(segment, template);
                    return true;
                }

                error = primaryError;
                return false;
            }

            segment = BuildPlainSegment(template, text);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Creates a segment in the template's culture, or with no culture when the template or its
        /// culture is null, holding the text as one element; null text becomes empty.
        /// </summary>
        private static Segment BuildPlainSegment(Segment template, string text)
        {
            var segment = template != null && template.Culture != null ? new Segment(template.Culture) : new Segment();
            segment.Add(text ?? string.Empty);
            return segment;
        }

        /// <summary>
        /// Splits text at numeric markers and rebuilds it as text runs and tags taken from the
        /// template. Each marker is keyed by anchor and kind; the template's tags sit in one queue
        /// per key, so repeated keys are consumed in template order. A template without tags fails
        /// at once.
        /// </summary>
        private static bool TryBuildTaggedSegment(Segment template, string text, out Segment segment, out string error)
        {
            segment = null;
            error = string.Empty;
            if (template == null || template.Elements == null || !template.HasTags)
            {
                error = "template segment does not contain tags for the requested tag markers.";
                return false;
            }

            var tagMap = BuildTemplateTagMap(template);
            if (tagMap.Count == 0)
            {
                error = "template tag map is empty.";
                return false;
            }

            var value = text ?? string.Empty;
            var matches = TradosTagMarkerRegex.Matches(value);
            // Text with no markers is built as a plain segment, even though the template has tags.
            if (matches.Count == 0)
            {
                segment = BuildPlainSegment(template, value);
                return true;
            }

            segment = template.Culture != null ? new Segment(template.Culture) : new Segment();
            var cursor = 0;
            var used = 0;
            foreach (Match match in matches)
            {
                // Adds the text between the previous marker and this one, if any.
                if (match.Index > cursor)
                {
                    segment.Add(value.Substring(cursor, match.Index - cursor));
                }

                var markerKey = BuildMarkerTagKey(match.Value);
                Queue<Tag> queue;
                // Example: "<4>" first looks for a start tag with anchor 4. If the template has
                // none left, the fallback key "4|standalone" lets the open marker map to a
                // standalone tag with anchor 4. A closing marker like "</4>" has no fallback.
                if (!tagMap.TryGetValue(markerKey, out queue) || queue.Count == 0)
                {
                    var fallbackKey = BuildMarkerFallbackTagKey(match.Value);
                    if (string.IsNullOrWhiteSpace(fallbackKey) || !tagMap.TryGetValue(fallbackKey, out queue) || queue.Count == 0)
                    {
                        error = "tag marker was not found in template: " + match.Value;
                        segment = null;
                        return false;
                    }
                }

                // Each template tag can be used once; a second marker with the same key when the
                // queue is empty fails above.
                var existingTag = queue.Dequeue();
                segment.Add(new Tag(existingTag));
                used++;
                cursor = match.Index + match.Length;
            }

            // Trailing text after the last marker is kept.
            if (cursor < value.Length)
            {
                segment.Add(value.Substring(cursor));
            }

            if (used != matches.Count)
            {
                error = "tag marker count mismatch.";
                segment = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the culture from another segment; does nothing when either segment or the culture
        /// is null.
        /// </summary>
        private static void ApplySegmentCulture(Segment segment, Segment cultureTemplate)
        {
            if (segment == null || cultureTemplate == null || cultureTemplate.Culture == null)
            {
                return;
            }

            segment.Culture = cultureTemplate.Culture;
        }

        /// <summary>
        /// Groups the template's tags by anchor and kind key, keeping their order inside each
        /// group. Non-tag elements and tags with a blank key are ignored, and an empty map comes
        /// back for a null template.
        /// </summary>
        private static Dictionary<string, Queue<Tag>> BuildTemplateTagMap(Segment template)
        {
            var result = new Dictionary<string, Queue<Tag>>(StringComparer.Ordinal);
            if (template == null || template.Elements == null)
            {
                return result;
            }

            foreach (var element in template.Elements)
            {
                var tag = element as Tag;
                if (tag == null)
                {
                    continue;
                }

                var key = BuildTemplateTagKey(tag);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                Queue<Tag> queue;
                if (!result.TryGetValue(key, out queue))
                {
                    queue = new Queue<Tag>();
                    result[key] = queue;
                }

                queue.Enqueue(tag);
            }

            return result;
        }

        /// <summary>
        /// Key for a native tag: anchor plus "start", "end" or "standalone". Unmatched start and
        /// end tags share the start and end kinds; every other tag type counts as standalone.
        /// Example: a Start tag with anchor 2 gives "2|start".
        /// </summary>
        private static string BuildTemplateTagKey(Tag tag)
        {
            if (tag == null)
            {
                return string.Empty;
            }

            string kind;
            if (tag.Type == TagType.Start || tag.Type == TagType.UnmatchedStart)
            {
                kind = "start";
            }
            else if (tag.Type == TagType.End || tag.Type == TagType.UnmatchedEnd)
            {
                kind = "end";
            }
            else
            {
                kind = "standalone";
            }

            return tag.Anchor.ToString(CultureInfo.InvariantCulture) + "|" + kind;
        }

        /// <summary>
        /// Key for a numeric marker, built to match the native tag key. "&lt;/2&gt;" gives "2|end",
        /// "&lt;3/&gt;" gives "3|standalone", and "&lt;1 id='a'&gt;" gives "1|start". A marker
        /// whose anchor cannot be read gives an empty key, which finds nothing in the map.
        /// </summary>
        private static string BuildMarkerTagKey(string marker)
        {
            int anchor;
            if (!TryParseMarkerAnchor(marker, out anchor))
            {
                return string.Empty;
            }

            var value = (marker ?? string.Empty).Trim();
            string kind;
            if (value.StartsWith("</", StringComparison.Ordinal))
            {
                kind = "end";
            }
            else if (value.EndsWith("/>", StringComparison.Ordinal))
            {
                kind = "standalone";
            }
            else
            {
                kind = "start";
            }

            return anchor.ToString(CultureInfo.InvariantCulture) + "|" + kind;
        }

        /// <summary>
        /// Second key for an open marker, which lets "&lt;n&gt;" stand for a standalone tag with
        /// anchor n. Closing and self-closing markers get an empty key.
        /// </summary>
        private static string BuildMarkerFallbackTagKey(string marker)
        {
            int anchor;
            if (!TryParseMarkerAnchor(marker, out anchor))
            {
                return string.Empty;
            }

            var value = (marker ?? string.Empty).Trim();
            if (value.StartsWith("</", StringComparison.Ordinal) || value.EndsWith("/>", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            // Only apply this fallback to open markers; never to explicit closing tags.
            return anchor.ToString(CultureInfo.InvariantCulture) + "|standalone";
        }

        /// <summary>
        /// Reads the number right after "&lt;" and an optional "/", with whitespace allowed around
        /// the slash. Zero or a number too large for int fails; "&lt; / 12 &gt;" gives 12.
        /// </summary>
        private static bool TryParseMarkerAnchor(string marker, out int anchor)
        {
            anchor = 0;
            var match = Regex.Match(marker ?? string.Empty, @"^<\s*/?\s*(\d+)");
            return match.Success &&
                   int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out anchor) &&
                   anchor > 0;
        }

        /// <summary>
        /// Stamps the unit with a UTC change date and, when a user is given, the trimmed name as
        /// change and use user. SystemFields is created when missing so the stamp always has a
        /// place to go.
        /// </summary>
        private static void ApplyChangedBy(TranslationUnit translationUnit, string changedBy)
        {
            if (translationUnit == null)
            {
                return;
            }

            if (translationUnit.SystemFields == null)
            {
                translationUnit.SystemFields = new SystemFields();
            }

            translationUnit.SystemFields.ChangeDate = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(changedBy))
            {
                var normalized = changedBy.Trim();
                translationUnit.SystemFields.ChangeUser = normalized;
                translationUnit.SystemFields.UseUser = normalized;
                // The display-name properties are set by reflection, so they are only written when
                // SystemFields exposes them as writable strings; otherwise these calls do nothing.
                TrySetSystemFieldString(translationUnit.SystemFields, "ChangeDisplayUsername", normalized);
                TrySetSystemFieldString(translationUnit.SystemFields, "UseDisplayUsername", normalized);
            }
        }

        /// <summary>
        /// Sets the TM user name to the trimmed reviewer name. A blank name leaves it as is, and a
        /// failure while setting it is ignored so the batch still runs.
        /// </summary>
        private static void ApplyTmUserName(FileBasedTranslationMemory tm, string changedBy)
        {
            if (tm == null || string.IsNullOrWhiteSpace(changedBy))
            {
                return;
            }

            try
            {
                tm.UserName = changedBy.Trim();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a string property on SystemFields by name if it exists, is writable and is of
        /// type string. Any reflection failure is ignored.
        /// </summary>
        private static void TrySetSystemFieldString(SystemFields systemFields, string propertyName, string value)
        {
            if (systemFields == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                var prop = systemFields.GetType().GetProperty(propertyName);
                if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
                {
                    prop.SetValue(systemFields, value, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides whether proposed text holds markup that cannot be written as native tags. Blank
        /// text has none. "[[TAG" in any case counts as unsupported, as does any markup that is not
        /// a numeric marker, such as "&lt;b&gt;". Text whose only markup is numeric markers is
        /// accepted when they map onto tags of the primary template or, failing that, of the
        /// fallback template.
        /// </summary>
        private static bool ContainsUnsupportedTagMarkup(string value, Segment primaryTemplate, Segment fallbackTagTemplate)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (value.IndexOf("[[TAG", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var matches = MarkupRegex.Matches(value);
            if (matches.Count == 0)
            {
                return false;
            }

            // Example: "<1>Hi</1> <b>x</b>" fails here at "<b>" before any template is consulted.
            foreach (var match in matches.Cast<Match>())
            {
                if (!IsTradosTagMarker(match.Value))
                {
                    return true;
                }
            }

            // Accept Trados tag markers only when a template segment has the matching native tag type/anchor.
            Segment parsed;
            string error;
            if (TryBuildTaggedSegment(primaryTemplate, value, out parsed, out error))
            {
                return false;
            }

            if (fallbackTagTemplate != null && !ReferenceEquals(primaryTemplate, fallbackTagTemplate))
            {
                return !TryBuildTaggedSegment(fallbackTagTemplate, value, out parsed, out error);
            }

            return true;
        }

        /// <summary>
        /// True when non-blank text holds at least one numeric marker anywhere.
        /// </summary>
        private static bool ContainsTradosTagMarkers(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && TradosTagMarkerRegex.IsMatch(value);
        }

        /// <summary>
        /// True only when the whole trimmed value is one numeric marker; "&lt;1&gt;" passes, while
        /// "&lt;b&gt;" or "x&lt;1&gt;" do not.
        /// </summary>
        private static bool IsTradosTagMarker(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var normalized = value.Trim();
            return TradosTagMarkerRegex.IsMatch(normalized) &&
                   string.Equals(TradosTagMarkerRegex.Match(normalized).Value, normalized, StringComparison.Ordinal);
        }

        /// <summary>
        /// Number of numeric markers in the text; blank text has none.
        /// </summary>
        private static int CountTradosTagMarkers(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? 0 : TradosTagMarkerRegex.Matches(value).Count;
        }

        private static string NormalizeTagMarker(string marker)
        {
            return Regex.Replace((marker ?? string.Empty).Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Confirms the write by reloading the unit, trying the accepted token first and the
        /// original token second, skipping the second when it is the same id and GUID. The first
        /// loaded unit that matches is taken; if none does, a scan for the proposed text is tried.
        /// On success the verified token is set and an empty string returned; otherwise the error
        /// from the last mismatching token is preferred over the snapshot scan's not-found message.
        /// </summary>
        private static string VerifyUpdatedTranslationUnit(
            string tmPath,
            ITranslationMemoryLanguageDirection direction,
            PersistentObjectToken originalToken,
            PersistentObjectToken acceptedToken,
            TmCleanerPendingChange operation,
            TranslationUnit expectedUpdated,
            bool updateSource,
            bool updateTarget,
            out PersistentObjectToken verifiedToken)
        {
            verifiedToken = null;

            var tokens = new List<PersistentObjectToken>();
            if (acceptedToken != null)
            {
                tokens.Add(acceptedToken);
            }

            if (originalToken != null &&
                !tokens.Any(x => SameToken(x, originalToken)))
            {
                tokens.Add(originalToken);
            }

            var lastTokenError = string.Empty;
            foreach (var token in tokens)
            {
                // A token that cannot be loaded is skipped rather than failing, since the TM may
                // have stored the update under another token.
                var loaded = TryGetTranslationUnit(direction, token);
                if (loaded == null)
                {
                    continue;
                }

                var error = VerifyUpdatedTranslationUnitSegments(loaded, expectedUpdated, operation, updateSource, updateTarget);
                if (string.IsNullOrWhiteSpace(error))
                {
                    verifiedToken = loaded.ResourceId ?? token;
                    return string.Empty;
                }

                lastTokenError = error;
            }

            int scanned;
            // The scan looks for the proposed values on the updated side and the originals on the
            // side left unchanged.
            var snapshotMatch = FindTranslationUnitBySnapshot(tmPath, direction, operation, true, out scanned);
            if (snapshotMatch == null)
            {
                if (!string.IsNullOrWhiteSpace(lastTokenError))
                {
                    return lastTokenError;
                }

                return "translation unit could not be loaded after update. Snapshot verification scanned " + scanned.ToString(CultureInfo.InvariantCulture) + " TU(s).";
            }

            var snapshotError = VerifyUpdatedTranslationUnitSegments(snapshotMatch, expectedUpdated, operation, updateSource, updateTarget);
            if (!string.IsNullOrWhiteSpace(snapshotError))
            {
                return snapshotError;
            }

            // The snapshot unit passed the same checks as a token-loaded one, so its token is
            // reported as verified.
            verifiedToken = snapshotMatch.ResourceId;
            return string.Empty;
        }

        private static bool TryFindExistingDuplicateAfterUpdate(
            ITranslationMemoryLanguageDirection direction,
            TranslationUnit existing,
            TranslationUnit updated,
            out PersistentObjectToken duplicateToken,
            out int scanned)
        {
            duplicateToken = null;
            scanned = 0;
            if (direction == null || existing == null || updated == null || updated.ResourceId == null)
            {
                return false;
            }

            var expectedSource = SegmentToText(updated.SourceSegment);
            var expectedTarget = SegmentToText(updated.TargetSegment);
            if (string.IsNullOrWhiteSpace(expectedSource) && string.IsNullOrWhiteSpace(expectedTarget))
            {
                return false;
            }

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

                foreach (var unit in page)
                {
                    if (unit == null || unit.ResourceId == null)
                    {
                        continue;
                    }

                    scanned++;
                    if (SameToken(unit.ResourceId, updated.ResourceId))
                    {
                        if (scanned >= MaxFallbackScanTranslationUnits)
                        {
                            break;
                        }

                        continue;
                    }

                    if (TranslationUnitMatchesExpectedText(unit, expectedSource, expectedTarget))
                    {
                        duplicateToken = unit.ResourceId;
                        return true;
                    }

                    if (scanned >= MaxFallbackScanTranslationUnits)
                    {
                        break;
                    }
                }

                if (page.Length < FallbackScanPageSize)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks a reloaded unit: it must pass the same write validation used before the update,
        /// then both segments must equal the expected unit in text and tag signature. Without an
        /// expected unit, only the requested sides are compared with the operation's text, and tags
        /// are not checked.
        /// </summary>
        private static string VerifyUpdatedTranslationUnitSegments(
            TranslationUnit verified,
            TranslationUnit expectedUpdated,
            TmCleanerPendingChange operation,
            bool updateSource,
            bool updateTarget)
        {
            var validError = ValidateTranslationUnitForWrite(verified, "post-update");
            if (!string.IsNullOrWhiteSpace(validError))
            {
                return validError;
            }

            if (expectedUpdated != null)
            {
                var sourceError = VerifySegmentWrite(
                    "source",
                    verified.SourceSegment,
                    expectedUpdated.SourceSegment,
                    SegmentToText(expectedUpdated.SourceSegment));
                if (!string.IsNullOrWhiteSpace(sourceError))
                {
                    return sourceError;
                }

                var targetError = VerifySegmentWrite(
                    "target",
                    verified.TargetSegment,
                    expectedUpdated.TargetSegment,
                    SegmentToText(expectedUpdated.TargetSegment));
                if (!string.IsNullOrWhiteSpace(targetError))
                {
                    return targetError;
                }
            }
            else
            {
                if (updateSource)
                {
                    var sourceError = VerifySegmentWrite("source", verified.SourceSegment, null, operation.Source ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(sourceError))
                    {
                        return sourceError;
                    }
                }

                if (updateTarget)
                {
                    var targetError = VerifySegmentWrite("target", verified.TargetSegment, null, operation.Target ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(targetError))
                    {
                        return targetError;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string when the segment's text equals the expected text exactly and,
        /// with an expected segment, its tag signature matches too. A lost signature on a segment
        /// without tags is reported as markers written as plain text.
        /// </summary>
        private static string VerifySegmentWrite(string fieldName, Segment segment, Segment expectedSegment, string expectedText)
        {
            if (!string.Equals(SegmentToText(segment), expectedText ?? string.Empty, StringComparison.Ordinal))
            {
                return fieldName + " text mismatch after update.";
            }

            if (expectedSegment != null)
            {
                var expectedSignature = BuildSegmentTagSignature(expectedSegment);
                var actualSignature = BuildSegmentTagSignature(segment);
                if (!string.Equals(expectedSignature, actualSignature, StringComparison.Ordinal))
                {
                    if (expectedSignature.Length > 0 && (segment == null || !segment.HasTags))
                    {
                        return fieldName + " tag markers were written as plain text instead of TM tags.";
                    }

                    return fieldName + " tag signature mismatch after update.";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Compares tag signatures of the existing and updated units for both sides. A side that
        /// was not rebuilt still matches, since it came from the copy of the existing unit.
        /// </summary>
        private static string ValidateUpdatedSegmentTagSignatures(TranslationUnit existing, TranslationUnit updated)
        {
            if (existing == null || updated == null)
            {
                return "Translation unit tag signature validation failed: missing source TU.";
            }

            var sourceError = ValidateSegmentTagSignatureMatch("source", existing.SourceSegment, updated.SourceSegment);
            if (!string.IsNullOrWhiteSpace(sourceError))
            {
                return sourceError;
            }

            return ValidateSegmentTagSignatureMatch("target", existing.TargetSegment, updated.TargetSegment);
        }

        /// <summary>
        /// Returns an empty string when the signatures match. A change that leaves no tags at all
        /// gets its own message, so removal of tags is told apart from other tag changes.
        /// </summary>
        private static string ValidateSegmentTagSignatureMatch(string fieldName, Segment expected, Segment actual)
        {
            var expectedSignature = BuildSegmentTagSignature(expected);
            var actualSignature = BuildSegmentTagSignature(actual);
            if (!string.Equals(expectedSignature, actualSignature, StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(expectedSignature) && string.IsNullOrWhiteSpace(actualSignature))
                {
                    return fieldName + " tag markers would be removed; refusing to write the TU.";
                }

                return fieldName + " tag signature would change; refusing to write the TU.";
            }

            return string.Empty;
        }

        private static bool TryValidateTaggedTextAgainstTemplate(string fieldName, Segment template, string text, out string error)
        {
            error = string.Empty;
            var templateSignature = BuildTemplateTagSignature(template);
            var textSignature = BuildTextTagSignature(text);

            if (templateSignature.Count == 0)
            {
                if (textSignature.Count > 0)
                {
                    error = fieldName + " contains tag markers but the template has no tags.";
                    return false;
                }

                return true;
            }

            if (textSignature.Count == 0)
            {
                error = fieldName + " must keep the native TM tag markers.";
                return false;
            }

            if (!templateSignature.SequenceEqual(textSignature, StringComparer.Ordinal))
            {
                error = fieldName + " tag markers do not match the native TM template.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes the existing segment's text as the marker template to the native tag text
        /// service, which decides the prepared text and any error.
        /// </summary>
        private static bool TryPrepareTaggedTextForWrite(string fieldName, Segment template, string text, out string preparedText, out string error)
        {
            bool markerResult;
            return TmCleanerNativeTagTextService.TryPrepareCandidateWithTemplateMarkers(
                fieldName,
                SegmentToText(template),
                text,
                out preparedText,
                out error,
                out markerResult);
        }

        private static List<string> BuildTemplateTagSignature(Segment segment)
        {
            var result = new List<string>();
            if (segment == null || segment.Elements == null)
            {
                return result;
            }

            foreach (var element in segment.Elements)
            {
                var tag = element as Tag;
                if (tag != null)
                {
                    result.Add(BuildTemplateTagKey(tag));
                }
            }

            return result;
        }

        private static List<string> BuildTextTagSignature(string text)
        {
            var result = new List<string>();
            foreach (Match match in TradosTagMarkerRegex.Matches(text ?? string.Empty))
            {
                result.Add(BuildMarkerTagKey(match.Value));
            }

            return result;
        }

        /// <summary>
        /// Joins the written signature of every tag in order with ";". A segment without tags, or a
        /// null one, gives an empty string, which is what the "tags removed" checks test for.
        /// </summary>
        private static string BuildSegmentTagSignature(Segment segment)
        {
            if (segment == null || segment.Elements == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var element in segment.Elements)
            {
                var tag = element as Tag;
                if (tag != null)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(";");
                    }

                    builder.Append(BuildWrittenTagSignature(tag));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Six tag properties joined with "|": type, anchor, alignment anchor, hide flag, tag id
        /// and text equivalent. Example: a Start tag with anchor 1, alignment anchor 0, CanHide
        /// true and no id or text equivalent gives "Start|1|0|True||".
        /// </summary>
        private static string BuildWrittenTagSignature(Tag tag)
        {
            if (tag == null)
            {
                return string.Empty;
            }

            return string.Join("|", new[]
            {
                tag.Type.ToString(),
                tag.Anchor.ToString(CultureInfo.InvariantCulture),
                tag.AlignmentAnchor.ToString(CultureInfo.InvariantCulture),
                tag.CanHide.ToString(CultureInfo.InvariantCulture),
                tag.TagID ?? string.Empty,
                tag.TextEquivalent ?? string.Empty
            });
        }

        /// <summary>
        /// Runs the checks used before the update and after reloading. The order is null unit,
        /// source segment, target segment, tag associations, then the unit's own validity and
        /// validation code; the first failure returns a message prefixed with the stage.
        /// </summary>
        private static string ValidateTranslationUnitForWrite(TranslationUnit translationUnit, string stage)
        {
            if (translationUnit == null)
            {
                return stage + " translation unit is null.";
            }

            var sourceError = ValidateSegmentForWrite("source", translationUnit.SourceSegment, stage);
            if (!string.IsNullOrWhiteSpace(sourceError))
            {
                return sourceError;
            }

            var targetError = ValidateSegmentForWrite("target", translationUnit.TargetSegment, stage);
            if (!string.IsNullOrWhiteSpace(targetError))
            {
                return targetError;
            }

            var tagAssociationError = ComputeTagAssociationsForValidation(translationUnit, stage);
            if (!string.IsNullOrWhiteSpace(tagAssociationError))
            {
                return tagAssociationError;
            }

            if (!translationUnit.IsValid())
            {
                return stage + " translation unit reported IsValid() = false.";
            }

            var validationError = translationUnit.Validate();
            if (validationError != ErrorCode.OK)
            {
                return stage + " translation unit validation failed: " + validationError.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Calls a tag association method on the unit by reflection, preferring the variant that
        /// keeps invalid alignments. When neither method exists the check is passed over with an
        /// empty result.
        /// </summary>
        private static string ComputeTagAssociationsForValidation(TranslationUnit translationUnit, string stage)
        {
            try
            {
                var method = translationUnit.GetType().GetMethod(
                    "CheckAndComputeTagAssociationsAndKeepInvalidAlignmentsAsync",
                    Type.EmptyTypes);
                if (method == null)
                {
                    method = translationUnit.GetType().GetMethod(
                        "CheckAndComputeTagAssociationsAsync",
                        Type.EmptyTypes);
                }

                if (method != null)
                {
                    var task = method.Invoke(translationUnit, null) as Task;
                    if (task == null)
                    {
                        return stage + " tag association computation returned a non-task result.";
                    }

                    // Blocks until the returned task ends, so a failure inside it surfaces here as
                    // an exception.
                    task.GetAwaiter().GetResult();
                    return string.Empty;
                }

                return string.Empty;
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps errors thrown by the invoked method; the inner message is the
                // one reported.
                var inner = ex.InnerException ?? ex;
                return stage + " tag association computation failed: " + inner.Message;
            }
            catch (Exception ex)
            {
                return stage + " tag association computation failed: " + ex.Message;
            }
        }

        /// <summary>
        /// A segment must exist, report itself valid and return ErrorCode.OK from Validate; each
        /// failure gets its own message.
        /// </summary>
        private static string ValidateSegmentForWrite(string fieldName, Segment segment, string stage)
        {
            if (segment == null)
            {
                return stage + " " + fieldName + " segment is null.";
            }

            if (!segment.IsValid())
            {
                return stage + " " + fieldName + " segment reported IsValid() = false.";
            }

            var error = segment.Validate();
            if (error != ErrorCode.OK)
            {
                return stage + " " + fieldName + " segment validation failed: " + error.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// True when the expected text has numeric markers and the segment has no tags or a
        /// different number of tags. Example: "&lt;1&gt;Hi&lt;/1&gt;" against a segment with no
        /// tags is true; against one with two tags it is false, even if the text differs in other
        /// ways.
        /// </summary>
        private static bool NeedsTagStructureRepair(Segment segment, string expected)
        {
            if (!ContainsTradosTagMarkers(expected))
            {
                return false;
            }

            if (segment == null || !segment.HasTags)
            {
                return true;
            }

            var expectedTagCount = CountTradosTagMarkers(expected);
            return expectedTagCount > 0 && CountSegmentTags(segment) != expectedTagCount;
        }

        private static int CountSegmentTags(Segment segment)
        {
            return segment == null || segment.Elements == null
                ? 0
                : segment.Elements.Count(x => x is Tag);
        }

        /// <summary>
        /// Uses the token from the first import result only when it has a positive id and a
        /// non-empty GUID; otherwise the fallback is returned.
        /// </summary>
        private static PersistentObjectToken ResolveAcceptedToken(ImportResult[] updateResult, PersistentObjectToken fallback)
        {
            if (updateResult != null && updateResult.Length > 0 && updateResult[0] != null && updateResult[0].TuId != null)
            {
                var token = updateResult[0].TuId;
                if (token.Id > 0 && token.Guid != Guid.Empty)
                {
                    return token;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Finds a unit by text when its token fails. A fast exact lookup in the TM file is tried
        /// first. Otherwise up to 2000 units are scanned in pages; a text match whose id or GUID
        /// equals the operation's wins at once, and other text matches are accepted only when
        /// exactly one is found. Example: two units with the same text and neither id nor GUID
        /// matching give null.
        /// </summary>
        private static TranslationUnit FindTranslationUnitBySnapshot(
            string tmPath,
            ITranslationMemoryLanguageDirection direction,
            TmCleanerPendingChange operation,
            bool useProposedValues,
            out int scanned)
        {
            scanned = 0;
            if (direction == null || operation == null)
            {
                return null;
            }

            var expectedSource = ResolveExpectedSource(operation, useProposedValues);
            var expectedTarget = ResolveExpectedTarget(operation, useProposedValues);
            // With nothing to match on, no unit is returned, since a blank expectation would match
            // everything.
            if (string.IsNullOrWhiteSpace(expectedSource) && string.IsNullOrWhiteSpace(expectedTarget))
            {
                return null;
            }

            PersistentObjectToken exactToken;
            if (TmCleanerFileBasedTmDuplicateLookup.TryFindExactMatch(tmPath, expectedSource, expectedTarget, out exactToken) && exactToken != null)
            {
                try
                {
                    var exact = direction.GetTranslationUnit(exactToken);
                    if (exact != null && exact.ResourceId != null)
                    {
                        return exact;
                    }
                }
                catch
                {
                }
            }

            int targetTuId;
            // The parse result is not needed: on failure the id stays 0, which turns off id
            // matching below.
            TryParseTuId(operation.TuId, out targetTuId);

            Guid targetGuid;
            var hasTargetGuid = Guid.TryParse((operation.TuGuid ?? string.Empty).Trim(), out targetGuid) && targetGuid != Guid.Empty;

            TranslationUnit uniqueContentMatch = null;
            var contentMatchCount = 0;

            var iterator = new RegularIterator(FallbackScanPageSize)
            {
                Forward = true
            };

            while (scanned < MaxFallbackScanTranslationUnits)
            {
                TranslationUnit[] page;
                try
                {
                    // A read failure ends the scan; units seen so far still count toward the
                    // unique match.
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

                foreach (var unit in page)
                {
                    if (unit == null || unit.ResourceId == null)
                    {
                        continue;
                    }

                    scanned++;
                    if (!TranslationUnitMatchesExpectedText(unit, expectedSource, expectedTarget))
                    {
                        if (scanned >= MaxFallbackScanTranslationUnits)
                        {
                            break;
                        }

                        continue;
                    }

                    // Evaluated as id match or GUID match; either is enough.
                    if (targetTuId > 0 && unit.ResourceId.Id == targetTuId ||
                        hasTargetGuid && unit.ResourceId.Guid == targetGuid)
                    {
                        return unit;
                    }

                    contentMatchCount++;
                    // A second content match clears the candidate, and the count keeps any later
                    // match from bringing it back.
                    uniqueContentMatch = contentMatchCount == 1 ? unit : null;

                    if (scanned >= MaxFallbackScanTranslationUnits)
                    {
                        break;
                    }
                }

                // A short page is the last page, so the scan stops without another read.
                if (page.Length < FallbackScanPageSize)
                {
                    break;
                }
            }

            if (contentMatchCount != 1)
            {
                return null;
            }

            return uniqueContentMatch;
        }

        /// <summary>
        /// Compares text with runs of whitespace collapsed and ends trimmed, so "Hello  world "
        /// matches "Hello world". A blank expected side is not checked, and with both sides blank
        /// nothing matches.
        /// </summary>
        private static bool TranslationUnitMatchesExpectedText(TranslationUnit unit, string expectedSource, string expectedTarget)
        {
            if (unit == null)
            {
                return false;
            }

            var checkSource = !string.IsNullOrWhiteSpace(expectedSource);
            var checkTarget = !string.IsNullOrWhiteSpace(expectedTarget);
            if (!checkSource && !checkTarget)
            {
                return false;
            }

            if (checkSource &&
                !string.Equals(NormalizeComparable(SegmentToText(unit.SourceSegment)), NormalizeComparable(expectedSource), StringComparison.Ordinal))
            {
                return false;
            }

            if (checkTarget &&
                !string.Equals(NormalizeComparable(SegmentToText(unit.TargetSegment)), NormalizeComparable(expectedTarget), StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Source text a snapshot scan should look for. After an update that changed the source,
        /// this is the proposed text; otherwise the reviewed original, or the proposed text when
        /// the original is blank.
        /// </summary>
        private static string ResolveExpectedSource(TmCleanerPendingChange operation, bool useProposedValues)
        {
            if (operation == null)
            {
                return string.Empty;
            }

            if (useProposedValues && (operation.Action == TmCleanerPendingAction.UpdateSource || operation.Action == TmCleanerPendingAction.UpdateBoth))
            {
                return operation.Source ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(operation.OriginalSource) ? operation.Source ?? string.Empty : operation.OriginalSource ?? string.Empty;
        }

        /// <summary>
        /// Target counterpart of the source rule above, driven by the UpdateTarget and UpdateBoth
        /// actions.
        /// </summary>
        private static string ResolveExpectedTarget(TmCleanerPendingChange operation, bool useProposedValues)
        {
            if (operation == null)
            {
                return string.Empty;
            }

            if (useProposedValues && (operation.Action == TmCleanerPendingAction.UpdateTarget || operation.Action == TmCleanerPendingAction.UpdateBoth))
            {
                return operation.Target ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(operation.OriginalTarget) ? operation.Target ?? string.Empty : operation.OriginalTarget ?? string.Empty;
        }

        private static string NormalizeComparable(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Tokens match when both are present and share id and GUID; a null token matches nothing,
        /// not even another null.
        /// </summary>
        private static bool SameToken(PersistentObjectToken left, PersistentObjectToken right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return left.Id == right.Id && left.Guid == right.Guid;
        }

        /// <summary>
        /// Reads a unit by token, returning null when the read throws.
        /// </summary>
        private static TranslationUnit TryGetTranslationUnit(ITranslationMemoryLanguageDirection direction, PersistentObjectToken token)
        {
            try
            {
                return direction.GetTranslationUnit(token);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the backup unit back after a failed verification. The first attempt keeps the
        /// original token; if that fails, the backup is written with no token so the TM can add it
        /// as a new unit. The returned text, starting with a space, says which attempt worked or
        /// lists each failure.
        /// </summary>
        private static string TryRestoreTranslationUnit(ITranslationMemoryLanguageDirection direction, TranslationUnit original)
        {
            if (direction == null || original == null)
            {
                return " Original TU restore was not attempted because the TM direction or backup TU was unavailable.";
            }

            var attempts = new List<string>();
            PersistentObjectToken restoredToken = null;
            string error = string.Empty;

            if (original.ResourceId != null &&
                TryRestoreTranslationUnitCore(direction, original, original.ResourceId, out restoredToken, out error))
            {
                return " Original TU restored by saved token " + FormatToken(restoredToken ?? original.ResourceId) + ".";
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                attempts.Add("token restore failed: " + error);
            }

            if (TryRestoreTranslationUnitCore(direction, original, null, out restoredToken, out error))
            {
                return " Original TU restored as a new TU " + FormatToken(restoredToken) + ".";
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                attempts.Add("new-TU restore failed: " + error);
            }

            return attempts.Count == 0
                ? " Original TU restore failed."
                : " Original TU restore failed (" + string.Join("; ", attempts.ToArray()) + ").";
        }

        /// <summary>
        /// Writes a copy of the backup unit under the given token, or none, then reloads it and
        /// checks its text against the backup. On success restoredToken holds the token of the
        /// reloaded unit; any exception becomes the error message.
        /// </summary>
        private static bool TryRestoreTranslationUnitCore(
            ITranslationMemoryLanguageDirection direction,
            TranslationUnit original,
            PersistentObjectToken restoreToken,
            out PersistentObjectToken restoredToken,
            out string restoreError)
        {
            restoredToken = null;
            restoreError = string.Empty;
            try
            {
                var clone = new TranslationUnit(original);
                clone.ResourceId = restoreToken;

                var importResult = direction.UpdateTranslationUnitsMasked(new[] { clone }, new[] { true });
                restoreError = GetUpdateError(importResult);
                if (!string.IsNullOrWhiteSpace(restoreError))
                {
                    return false;
                }

                restoredToken = ResolveAcceptedToken(importResult, restoreToken);
                // Without a token from the import result or the caller there is no way to reload
                // the unit, so the restore counts as failed.
                var lookupToken = restoredToken ?? restoreToken;
                if (lookupToken == null)
                {
                    restoreError = "restore returned no TU token.";
                    return false;
                }

                var restored = TryGetTranslationUnit(direction, lookupToken);
                if (restored == null)
                {
                    restoreError = "restored TU could not be loaded.";
                    return false;
                }

                if (!TranslationUnitMatchesExpectedText(
                        restored,
                        SegmentToText(original.SourceSegment),
                        SegmentToText(original.TargetSegment)))
                {
                    restoreError = "restored TU text did not match the backup snapshot.";
                    return false;
                }

                restoredToken = restored.ResourceId ?? lookupToken;
                return true;
            }
            catch (Exception ex)
            {
                restoreError = ex.Message;
                restoredToken = null;
                return false;
            }
        }

        /// <summary>
        /// Reads only the first import result. Overwrite, Merge or Delete are taken as success,
        /// Error reports its code, and any other action is returned as a failure message.
        /// </summary>
        private static string GetUpdateError(ImportResult[] updateResult)
        {
            if (updateResult == null || updateResult.Length == 0)
            {
                return "No import result returned.";
            }

            var first = updateResult[0];
            if (first == null)
            {
                return "First import result is null.";
            }

            if (first.Action == Sdl.LanguagePlatform.TranslationMemory.Action.Error)
            {
                return "Action=Error, ErrorCode=" + first.ErrorCode.ToString();
            }

            if (first.Action == Sdl.LanguagePlatform.TranslationMemory.Action.Delete ||
                first.Action == Sdl.LanguagePlatform.TranslationMemory.Action.Overwrite ||
                first.Action == Sdl.LanguagePlatform.TranslationMemory.Action.Merge)
            {
                return string.Empty;
            }

            return "Action=" + first.Action.ToString();
        }

        /// <summary>
        /// Records one skipped operation with its id, GUID, action, reason and detail. Null id and
        /// GUID are stored as empty strings.
        /// </summary>
        private static void AddSkipped(TmCleanerTmWriteResult result, TmCleanerPendingChange operation, TmCleanerSkipReason reason, string detail)
        {
            result.SkippedItems.Add(new TmCleanerSkippedItem
            {
                TuId = operation == null ? string.Empty : operation.TuId ?? string.Empty,
                TuGuid = operation == null ? string.Empty : operation.TuGuid ?? string.Empty,
                Action = operation == null ? TmCleanerPendingAction.UpdateTarget : operation.Action,
                Reason = reason,
                ReasonDetail = detail ?? string.Empty
            });
        }

        /// <summary>
        /// Accepts text that parses as an invariant integer greater than zero, with surrounding
        /// whitespace or a leading plus allowed. " 12 " and "+12" give 12; "0", "-3" and blank text
        /// fail with the id left at 0.
        /// </summary>
        private static bool TryParseTuId(string rawTuId, out int tuId)
        {
            tuId = 0;
            if (string.IsNullOrWhiteSpace(rawTuId))
            {
                return false;
            }

            if (!int.TryParse(rawTuId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tuId))
            {
                return false;
            }

            return tuId > 0;
        }

        /// <summary>
        /// Formats a token as id, "|", then the GUID in hyphenated 36-character form; a null token
        /// gives an empty string.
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
        /// Key made of trimmed id, trimmed GUID and action name joined by "|", for example
        /// "42|&lt;guid&gt;|Delete"; it identifies the operation in the saved and deleted key
        /// lists.
        /// </summary>
        private static string BuildOperationKey(TmCleanerPendingChange operation)
        {
            if (operation == null)
            {
                return string.Empty;
            }

            return (operation.TuId ?? string.Empty).Trim() + "|" + (operation.TuGuid ?? string.Empty).Trim() + "|" + operation.Action.ToString();
        }

        /// <summary>
        /// Adds a value once, comparing case-insensitively; blank values and a null list are
        /// ignored.
        /// </summary>
        private static void AddDistinct(List<string> values, string value)
        {
            if (values == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!values.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// One-line batch summary with invariant number formatting; a blank user is shown as
        /// "unknown".
        /// </summary>
        private static string BuildSummaryMessage(TmCleanerTmWriteResult result, string changedBy)
        {
            var user = string.IsNullOrWhiteSpace(changedBy) ? "unknown" : changedBy.Trim();
            return string.Format(
                CultureInfo.InvariantCulture,
                "TM write by {0}: attempted={1}, saved={2}, deleted={3}, skipped={4}",
                user,
                result.Attempted,
                result.SavedCount,
                result.DeletedCount,
                result.SkippedCount);
        }
    }
}
