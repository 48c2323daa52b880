// Stand-in for the Trados Studio SDK (Sdl.FileTypeSupport.Filters.Verifiers.GenericTagVerifier), written from the add-in's callers; not the vendor's code.
using System.Collections.Generic;
using System.Linq;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;

namespace Sdl.FileTypeSupport.Filters.Verifiers.GenericTagVerifier
{
    /// <summary>
    /// Compares the tags of source and target of every segment pair and reports added, deleted,
    /// reordered and ghost tags through MessageReporter.
    /// </summary>
    public class GenericTagVerifier : AbstractBilingualContentHandler
    {
        private const string Origin = "Tag Verifier";

        public bool Enabled { get; set; } = true;
        public bool CheckTagAdded { get; set; } = true;
        public bool CheckTagDeleted { get; set; } = true;
        public bool CheckTagOrderChange { get; set; } = true;
        public bool CheckGhostTag { get; set; } = true;
        public bool CheckSpaceAroundTag { get; set; }
        public ErrorLevel TagAdded { get; set; } = ErrorLevel.Error;
        public ErrorLevel TagDeleted { get; set; } = ErrorLevel.Error;
        public ErrorLevel TagOrderChange { get; set; } = ErrorLevel.Warning;
        public ErrorLevel GhostTag { get; set; } = ErrorLevel.Warning;
        public bool IgnoreLockedContent { get; set; }
        public bool IgnoreFormatting { get; set; }

        public override void ProcessParagraphUnit(IParagraphUnit paragraphUnit)
        {
            if (!Enabled || paragraphUnit == null || paragraphUnit.IsStructure)
            {
                return;
            }

            foreach (var pair in paragraphUnit.SegmentPairs)
            {
                if (pair.Target == null || pair.Target.Count == 0)
                {
                    continue;
                }

                var sourceTags = CollectTags(pair.Source);
                var targetTags = CollectTags(pair.Target);
                var location = new TextLocation(pair.Target);
                var id = pair.Properties?.Id?.Id ?? string.Empty;

                if (CheckTagDeleted)
                {
                    foreach (var tag in Subtract(sourceTags, targetTags))
                    {
                        Report(TagDeleted, "Tag deleted in segment " + id + ": " + tag, location);
                    }
                }

                if (CheckTagAdded)
                {
                    foreach (var tag in Subtract(targetTags, sourceTags))
                    {
                        Report(TagAdded, "Tag added in segment " + id + ": " + tag, location);
                    }
                }

                if (CheckTagOrderChange && sourceTags.Count == targetTags.Count
                    && !Subtract(sourceTags, targetTags).Any() && !sourceTags.SequenceEqual(targetTags))
                {
                    Report(TagOrderChange, "Tag order changed in segment " + id + ".", location);
                }

                if (CheckGhostTag && HasGhostTag(pair.Target))
                {
                    Report(GhostTag, "Ghost tag in segment " + id + ".", location);
                }
            }
        }

        private void Report(ErrorLevel level, string message, TextLocation location)
        {
            MessageReporter?.ReportMessage(this, Origin, level, message, location, location);
        }

        private static IEnumerable<string> Subtract(List<string> left, List<string> right)
        {
            var rest = new List<string>(right);
            foreach (var tag in left)
            {
                if (!rest.Remove(tag))
                {
                    yield return tag;
                }
            }
        }

        private List<string> CollectTags(IAbstractMarkupDataContainer container)
        {
            var tags = new List<string>();
            if (container == null)
            {
                return tags;
            }

            foreach (var item in container.AllSubItems)
            {
                if (item is IRevisionMarker revision && revision.Properties?.RevisionType == RevisionType.Delete)
                {
                    continue;
                }

                if (IsInsideDeletion(item))
                {
                    continue;
                }

                if (item is ITagPair pair)
                {
                    if (!IgnoreFormatting || pair.Count == 0)
                    {
                        tags.Add("pair " + pair.StartTagProperties?.TagId?.Id);
                    }
                }
                else if (item is IPlaceholderTag placeholder)
                {
                    tags.Add("placeholder " + placeholder.Properties?.TagId?.Id);
                }
                else if (item is ILockedContent && !IgnoreLockedContent)
                {
                    tags.Add("locked");
                }
            }

            return tags;
        }

        private static bool IsInsideDeletion(IAbstractMarkupData item)
        {
            for (var parent = item.Parent; parent != null; parent = (parent as IAbstractMarkupData)?.Parent)
            {
                if (parent is IRevisionMarker revision && revision.Properties?.RevisionType == RevisionType.Delete)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasGhostTag(IAbstractMarkupDataContainer container)
        {
            return container.AllSubItems.OfType<ITagPair>().Any(p => p.IsStartTagGhost || p.IsEndTagGhost);
        }
    }
}
