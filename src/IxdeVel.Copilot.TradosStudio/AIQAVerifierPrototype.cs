/*
 * Plugs into the Trados Studio Verify command as a global bilingual verifier that reports findings
 * without changing target text. Settings are loaded lazily on the first paragraph and cached for
 * the instance. Each paragraph that is not a structure paragraph may be passed to a wrapped
 * GenericTagVerifier for tag checks. Each unlocked segment pair is then checked for an empty
 * target and for differences in tag structure, numbers, dates, comparison operators and file
 * paths. Segment text is flattened into a comparable string in which tags become indexed markers.
 * The wrapped verifier receives the same lifecycle calls, and its failures are logged but never
 * stop the run.
 */
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.Verification.Api;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Studio Verify integration for IxdeVel Copilot AI QA.
    /// This component intentionally does NOT modify target text and does NOT call model APIs.
    /// It only reports conservative preflight checks through Studio Verify.
    /// </summary>
    [GlobalVerifier(VerifierId, VerifierName, VerifierDescription)]
    public sealed class AIQAVerifierPrototype : AbstractBilingualContentHandler, IGlobalVerifier, IBilingualVerifier
    {
        /// <summary>
        /// Used both as the id in the verifier attribute and as SettingsId.
        /// </summary>
        private const string VerifierId = "IxdeVelCopilotAIQAVerifier";
        private const string VerifierName = "IxdeVel Copilot AI QA Verifier";
        private const string VerifierDescription = "Runs conservative IxdeVel Copilot AI QA preflight checks in Studio Verify.";
        /// <summary>
        /// Origin string sent with every reported message and also returned as Name.
        /// </summary>
        private const string Origin = "IxdeVel Copilot AI QA Verifier";

        /// <summary>
        /// Cached by EnsureSettingsLoaded after the first load and never reloaded for the life of
        /// this instance.
        /// </summary>
        private LLMQASettings _settings;
        /// <summary>
        /// Wrapped tag verifier; it is null when its setup threw, and tag checks are then skipped.
        /// </summary>
        private Sdl.FileTypeSupport.Filters.Verifiers.GenericTagVerifier.GenericTagVerifier _rwsTagVerifier;

        public string Name => Origin;

        public string Description => "Runs conservative local AI QA preflight checks from the Trados Studio Verify command.";

        public Icon Icon => null;

        public string SettingsId => VerifierId;

        public string HelpTopic => string.Empty;

        /// <summary>
        /// No settings pages are contributed; a new empty list is returned on each call.
        /// </summary>
        public IList<string> GetSettingsPageExtensionIds()
        {
            return new List<string>();
        }

        public override void Initialize(IDocumentProperties documentInfo)
        {
            // Base initialization runs before the wrapped verifier is created and given the same
            // document properties.
            base.Initialize(documentInfo);
            InitializeNativeTagVerifier(documentInfo);
        }

        public override void ProcessParagraphUnit(IParagraphUnit paragraphUnit)
        {
            // Structure paragraphs are skipped entirely, including by the wrapped tag verifier.
            if (paragraphUnit == null || paragraphUnit.IsStructure)
            {
                return;
            }

            var settings = EnsureSettingsLoaded();

            // RunRuleChecks gates every check, including the wrapped tag verifier; EnableTagChecks
            // is tested separately inside RunNativeTagVerifier.
            if (!settings.RunRuleChecks)
            {
                return;
            }

            RunNativeTagVerifier(paragraphUnit, settings);

            // A null SegmentPairs collection is treated as empty.
            var segmentPairs = paragraphUnit.SegmentPairs ?? Enumerable.Empty<ISegmentPair>();
            foreach (ISegmentPair segmentPair in segmentPairs)
            {
                VerifySegmentPair(segmentPair);
            }
        }

        public override void Complete()
        {
            // The wrapped verifier completes first, and an exception there is logged by type name
            // only, so base completion still runs.
            try
            {
                _rwsTagVerifier?.Complete();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog("[AI QA Verifier] RWS tag verifier Complete failed: " + ex.GetType().Name);
            }

            base.Complete();
        }

        public override void FileComplete()
        {
            // Same pattern as Complete: forward the call, log any failure, then always call the
            // base.
            try
            {
                _rwsTagVerifier?.FileComplete();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog("[AI QA Verifier] RWS tag verifier FileComplete failed: " + ex.GetType().Name);
            }

            base.FileComplete();
        }

        public override void SetFileProperties(IFileProperties fileInfo)
        {
            // Here the base call comes first, and then the wrapped verifier gets the same file
            // properties.
            base.SetFileProperties(fileInfo);

            try
            {
                _rwsTagVerifier?.SetFileProperties(fileInfo);
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog("[AI QA Verifier] RWS tag verifier SetFileProperties failed: " + ex.GetType().Name);
            }
        }

        private void InitializeNativeTagVerifier(IDocumentProperties documentInfo)
        {
            try
            {
                // Added, deleted and reordered tags are reported as errors and ghost tags as
                // warnings; spacing around tags is not checked, and locked content and formatting
                // are not ignored.
                _rwsTagVerifier = new Sdl.FileTypeSupport.Filters.Verifiers.GenericTagVerifier.GenericTagVerifier
                {
                    Enabled = true,
                    CheckTagAdded = true,
                    CheckTagDeleted = true,
                    CheckTagOrderChange = true,
                    CheckGhostTag = true,
                    CheckSpaceAroundTag = false,
                    TagAdded = ErrorLevel.Error,
                    TagDeleted = ErrorLevel.Error,
                    TagOrderChange = ErrorLevel.Error,
                    GhostTag = ErrorLevel.Warning,
                    IgnoreLockedContent = false,
                    IgnoreFormatting = false
                };

                // The wrapped verifier reports through this verifier's factory and reporter, so
                // its messages appear in the same Verify results.
                _rwsTagVerifier.ItemFactory = ItemFactory;
                _rwsTagVerifier.MessageReporter = MessageReporter;
                _rwsTagVerifier.Initialize(documentInfo);
            }
            catch (Exception ex)
            {
                // Reset to null on any failure, so later calls skip the wrapped verifier instead
                // of using a partly set-up instance.
                _rwsTagVerifier = null;
                LocalLogger.AppendDebugLog("[AI QA Verifier] RWS tag verifier init failed: " + ex.GetType().Name);
            }
        }

        private void RunNativeTagVerifier(IParagraphUnit paragraphUnit, LLMQASettings settings)
        {
            if (_rwsTagVerifier == null || settings == null || !settings.EnableTagChecks)
            {
                return;
            }

            try
            {
                // Factory and reporter are copied again before each paragraph, so the wrapped
                // verifier uses the current values of this instance's properties.
                _rwsTagVerifier.MessageReporter = MessageReporter;
                _rwsTagVerifier.ItemFactory = ItemFactory;
                _rwsTagVerifier.ProcessParagraphUnit(paragraphUnit);
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog("[AI QA Verifier] RWS tag verifier paragraph failed: " + ex.GetType().Name);
            }
        }

        private LLMQASettings EnsureSettingsLoaded()
        {
            // Loaded once; later paragraphs reuse the cached object even if the stored settings
            // change in the meantime.
            if (_settings != null)
            {
                return _settings;
            }

            try
            {
                _settings = LLMQASettingsStore.Load();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog("[AI QA Verifier] Settings lazy load failed: " + ex.GetType().Name);
                // On a load failure a default LLMQASettings is cached, so the failure is logged
                // only once and the checks run with default values.
                _settings = new LLMQASettings();
            }

            return _settings;
        }

        private void VerifySegmentPair(ISegmentPair segmentPair)
        {
            // Locked segments are skipped, and a segment whose Properties is null counts as
            // unlocked.
            if (segmentPair == null || (segmentPair.Properties?.IsLocked ?? false))
            {
                return;
            }

            // The comparable text keeps the indexed tag markers for the number, date, operator and
            // path checks; the stripped and trimmed versions serve only the empty-target test.
            string sourceComparable = ExtractComparableText(segmentPair.Source);
            string targetComparable = ExtractComparableText(segmentPair.Target);
            string source = QACore.RemoveTagMarkers(sourceComparable).Trim();
            string target = QACore.RemoveTagMarkers(targetComparable).Trim();

            // Fires only when the source has visible text and the target has none once tag markers
            // are removed, so a target holding only tags is reported.
            if (!string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(target))
            {
                Report(segmentPair, ErrorLevel.Error, "Target segment is empty while source has translatable text.");
            }

            string structureDetails;
            // A structure mismatch is an error, and the helper's details text is appended to the
            // message.
            if (!IxdeVelTagProtection.AreSourceAndTargetTagStructuresCompatible(segmentPair, out structureDetails))
            {
                Report(segmentPair, ErrorLevel.Error, "Trados tag object structure differs between source and target. " + structureDetails);
            }

            // Each check below runs on its own, so one segment can produce several messages.
            if (!QACore.HaveSameComparableNumberMultiset(sourceComparable, targetComparable))
            {
                Report(segmentPair, ErrorLevel.Warning, "Number set differs between source and target.");
            }

            if (!QACore.HaveSameComparableDateSet(sourceComparable, targetComparable))
            {
                Report(segmentPair, ErrorLevel.Warning, "Date value differs between source and target.");
            }

            if (!QACore.HaveSameComparableOperatorSet(sourceComparable, targetComparable))
            {
                Report(segmentPair, ErrorLevel.Warning, "Comparison operator differs between source and target.");
            }

            List<string> sourcePaths = QACore.ExtractComparableFilePaths(sourceComparable);
            List<string> targetPaths = QACore.ExtractComparableFilePaths(targetComparable);
            // Paths are compared as lists sorted case-insensitively and matched
            // case-insensitively, so order and letter case do not matter but counts do: two copies
            // of one path in the source against one in the target are reported.
            if (!sourcePaths.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).SequenceEqual(
                    targetPaths.OrderBy(v => v, StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase))
            {
                Report(segmentPair, ErrorLevel.Warning, "File path or URI-like value differs between source and target.");
            }
        }

        private void Report(ISegmentPair segmentPair, ErrorLevel level, string message)
        {
            // Reporting failures are logged and swallowed, so one failed message does not stop the
            // remaining checks for the segment.
            try
            {
                var location = BuildLocation(segmentPair);
                // The same location is passed as both start and end, so each message points at a
                // single position.
                MessageReporter?.ReportMessage(this, Origin, level, message, location, location);
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog("[AI QA Verifier] ReportMessage failed: " + ex.GetType().Name);
            }
        }

        private static TextLocation BuildLocation(ISegmentPair segmentPair)
        {
            // Points at offset 0 of the first text item in the target, found depth-first through
            // nested containers; a target without text gets a location on the whole segment, and a
            // missing target an empty location.
            ISegment target = segmentPair?.Target;
            if (target != null)
            {
                foreach (IText text in EnumerateTextItems(target))
                {
                    // Returns on the first item; the loop only takes the first element of the lazy
                    // sequence.
                    return new TextLocation(text, 0);
                }
                return new TextLocation(target);
            }

            return new TextLocation();
        }

        private static string ExtractComparableText(IAbstractMarkupDataContainer container)
        {
            var sb = new StringBuilder();
            // The tag counter is shared across nesting levels by ref, so numbering follows
            // document order: in 'a <b>x</b> <br/>' the pair gets TAG0 and the placeholder gets
            // TAG1.
            int tagIndex = 0;
            AppendComparableText(container, sb, ref tagIndex);
            return sb.ToString();
        }

        private static void AppendComparableText(IAbstractMarkupDataContainer container, StringBuilder builder, ref int tagIndex)
        {
            if (container == null)
            {
                return;
            }

            foreach (IAbstractMarkupData item in container)
            {
                if (item is IText text)
                {
                    builder.Append(text.Properties.Text);
                    continue;
                }

                if (item is ITagPair tagPair)
                {
                    // A tag pair becomes an opening marker, then its contents, then a closing
                    // marker that carries no index.
                    builder.Append("[#TAG").Append(tagIndex++).Append("#]");
                    AppendComparableText(tagPair, builder, ref tagIndex);
                    builder.Append("[#/TAG#]");
                    continue;
                }

                // Placeholders, locked content and other markers each become one indexed marker,
                // and their inner content is left out.
                if (item is IPlaceholderTag || item is ILockedContent || item is IOtherMarker)
                {
                    builder.Append("[#TAG").Append(tagIndex++).Append("#]");
                    continue;
                }

                // Any other container is walked for its contents without adding a marker.
                if (item is IAbstractMarkupDataContainer nested)
                {
                    AppendComparableText(nested, builder, ref tagIndex);
                }
            }
        }

        /// <summary>
        /// Lazily yields text items in document order, going into every nested container, tag pairs
        /// included.
        /// </summary>
        private static IEnumerable<IText> EnumerateTextItems(IAbstractMarkupDataContainer container)
        {
            if (container == null)
            {
                yield break;
            }

            foreach (IAbstractMarkupData item in container)
            {
                if (item is IText text)
                {
                    yield return text;
                    continue;
                }

                if (item is IAbstractMarkupDataContainer nested)
                {
                    foreach (IText innerText in EnumerateTextItems(nested))
                    {
                        yield return innerText;
                    }
                }
            }
        }
    }
}
