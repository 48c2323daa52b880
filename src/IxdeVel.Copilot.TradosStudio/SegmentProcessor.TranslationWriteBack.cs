/*
 * Rebuilds a segment's target from a model result that contains placeholder markers. The target is
 * cloned and cleared, and the result is split on the markers. Each part becomes either a clone of
 * a tag from _tagDict or a text item, and a container stack handles the nesting. The rebuilt
 * target is then checked against tags captured beforehand, and the document is updated either way.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;


namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Main orchestrator for AI Polish
    /// </summary>
    public partial class SegmentProcessor
    {
        /// <summary>
        /// Parse the Tags returned by the large model and convert them into Trados internal Tag and append
        /// </summary>
        private void AppendTranslationToTargetSegment(dynamic document, ISegmentPair segmentPair, string finalResult)
        {
            string skipReason;
            if (ShouldSkipEditorWriteback(segmentPair, finalResult, out skipReason))
            {
                ShowUnsafeWritebackSkippedMessage(skipReason);
                return;
            }

            var itemFactory = document.ItemFactory;
            var expectedTags = IxdeVelTagProtection.Capture(IxdeVelTagProtection.SelectExpectedTagContainer(segmentPair));
            // Cloned before Clear so the prior content can still be handed to the validation step.
            var originalTargetItems = IxdeVelTagProtection.CloneItems(segmentPair.Target);
            segmentPair.Target.Clear();

            var tagPattern = @"(\[#TAG\d+#\]|\[#/TAG#\])";
            // The capturing group keeps markers as separate parts: "a[#TAG1#]b[#/TAG#]" gives "a",
            // "[#TAG1#]", "b", "[#/TAG#]", "", and empty pieces like the last are skipped below.
            var parts = System.Text.RegularExpressions.Regex.Split(finalResult, tagPattern);

            
            var containerStack = new Stack<IAbstractMarkupDataContainer>();
            containerStack.Push(segmentPair.Target);

            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;

                // A marker missing from _tagDict falls through to the else branch and is written
                // as literal text.
                if (part.StartsWith("[#TAG") && _tagDict.ContainsKey(part))
                {
                    // Cloned so the stored tag stays reusable when the same marker appears more
                    // than once.
                    var originalTag = (IAbstractMarkupData)_tagDict[part].Clone();
                    AddMarkupData(containerStack.Peek(), originalTag);

                    if (originalTag is IAbstractMarkupDataContainer container)
                    {
                        containerStack.Push(container);
                    }
                }
                else if (part == "[#/TAG#]")
                {
                    // The target at the bottom of the stack is never popped, so a surplus closing
                    // marker is ignored.
                    if (containerStack.Count > 1) containerStack.Pop();
                }
                else
                {
                    var textProps = itemFactory.PropertiesFactory.CreateTextProperties(part);
                    AddMarkupData(containerStack.Peek(), (IAbstractMarkupData)itemFactory.CreateText(textProps));
                }
            }

            string restoreError;
            if (!IxdeVelTagProtection.ValidateOrRestore(
                    expectedTags,
                    segmentPair.Target,
                    originalTargetItems,
                    out restoreError))
            {
                ShowUnsafeWritebackSkippedMessage(restoreError);
                // Updated on failure too, so the document reflects whatever the validation step
                // left in the target.
                document.UpdateSegmentPair(segmentPair);
                return;
            }

            document.UpdateSegmentPair(segmentPair);
        }

    }
}
