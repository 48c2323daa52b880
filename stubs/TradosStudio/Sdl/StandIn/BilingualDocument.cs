// Stand-in for the Trados Studio SDK and host runtime, written from the add-in's callers; not the vendor's code.
//
// API of the stand-in runtime (namespace Sdl.StandIn), for the host:
//   BilingualDocument.Load(path)            -> XLIFF 1.2 subset read into the BilingualApi model
//       .FilePath .SourceLanguage .TargetLanguage (culture names) .ParagraphUnits .SegmentPairs
//       .ItemFactory (IDocumentItemFactory)  .Save() / .Save(path)
//       SegmentPair.ParagraphUnit (concrete pair) -> its paragraph unit (Properties = contexts)
//   AutomaticTaskRunner(addInTypes)
//       .FindTask(id) -> Type;  .Run(taskId, project, files, bundle, log) -> TaskRunResult {Messages, SavedFiles}
//   SettingsPageDialog.Show(pageType or taskType, bundle, owner) -> true when saved
//   VerifierRunner(addInTypes).Run(document, log) -> List<TaskMessage>
//   TaskMessage {FilePath, SegmentId, Level, Origin, Message}; MessageCollector (IBilingualContentMessageReporter)
//
// XLIFF subset: <file source-language target-language><body><trans-unit id [translate="no"] [conf] [locked]
//   [origin origin-system percent struct-match]> <source/> <target/> [<context-group><context context-type>…]
//   [<prop-group name="origin-metadata"><prop prop-type="key">value</prop>]; inline <g id>…</g>, <x id [equiv-text]/>,
//   <mrk mtype="x-insert|x-delete" author date>, <mrk mtype="x-comment" comment author date>,
//   <mrk mtype="protected">, any other <mrk mtype>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;

namespace Sdl.StandIn
{
    /// <summary>An XLIFF 1.2 file as paragraph units; saving writes the model back into the same XML.</summary>
    public class BilingualDocument : IDocumentProperties, IFileProperties
    {
        /// <summary>
        /// Studio's SDLXLIFF uses its own mtype values for revisions and comments and keeps their
        /// details in document-level definitions. This stub reads and writes these plain mtypes,
        /// with author, date and comment text held on the mrk itself.
        /// </summary>
        private const string InsertType = "x-insert";
        private const string DeleteType = "x-delete";
        private const string CommentType = "x-comment";
        private const string ProtectedType = "protected";
        private const string MetadataGroup = "origin-metadata";

        private readonly XDocument _xml;
        private readonly Dictionary<ParagraphUnit, XElement> _units = new Dictionary<ParagraphUnit, XElement>();
        private XNamespace _ns;

        private BilingualDocument(string path, XDocument xml)
        {
            FilePath = path;
            _xml = xml;
            ItemFactory = new DocumentItemFactory();
        }

        public string FilePath { get; private set; }

        public string SourceLanguage { get; private set; }

        public string TargetLanguage { get; private set; }

        public List<ParagraphUnit> ParagraphUnits { get; } = new List<ParagraphUnit>();

        public IEnumerable<ISegmentPair> SegmentPairs => ParagraphUnits.SelectMany(u => u.SegmentPairs);

        public IDocumentItemFactory ItemFactory { get; private set; }

        public static BilingualDocument Load(string path)
        {
            var document = new BilingualDocument(System.IO.Path.GetFullPath(path), XDocument.Load(path, LoadOptions.PreserveWhitespace));
            document.Read();
            return document;
        }

        public void Save()
        {
            Save(FilePath);
        }

        public void Save(string path)
        {
            // Only the ParagraphUnit objects that Read created are written back, and WriteUnit
            // writes just the first segment pair of each. A unit or pair that a processor creates
            // anew reaches no file, whereas Studio's writer writes whatever the last processor
            // passes on.
            foreach (var pair in _units)
            {
                WriteUnit(pair.Key, pair.Value);
            }

            _xml.Save(path);
        }

        private void Read()
        {
            var root = _xml.Root ?? throw new FormatException("Empty XLIFF document.");
            _ns = root.Name.Namespace;
            var file = root.Element(_ns + "file");
            SourceLanguage = (string)file?.Attribute("source-language") ?? string.Empty;
            TargetLanguage = (string)file?.Attribute("target-language") ?? string.Empty;

            foreach (var unit in root.Descendants(_ns + "trans-unit"))
            {
                var paragraphUnit = new ParagraphUnit { IsStructure = (string)unit.Attribute("translate") == "no" };
                // Each trans-unit yields exactly one segment pair. Studio's SDLXLIFF keeps
                // segments as mrk mtype="seg" elements inside seg-source, so one of its
                // trans-units can hold several pairs; this stub reads neither seg-source nor those
                // markers.
                var pair = paragraphUnit.AddSegmentPair((string)unit.Attribute("id") ?? (ParagraphUnits.Count + 1).ToString(CultureInfo.InvariantCulture));
                ReadProperties(unit, pair.Properties);
                foreach (var context in unit.Elements(_ns + "context-group").Elements(_ns + "context"))
                {
                    paragraphUnit.Properties.Contexts.Contexts.Add(new ContextInfo
                    {
                        ContextType = (string)context.Attribute("context-type"),
                        DisplayCode = context.Value
                    });
                }

                ReadInline(unit.Element(_ns + "source"), pair.Source);
                ReadInline(unit.Element(_ns + "target"), pair.Target);
                ParagraphUnits.Add(paragraphUnit);
                _units[paragraphUnit] = unit;
            }
        }

        /// <summary>
        /// Confirmation, lock and origin are read from attributes on the trans-unit itself.
        /// SDLXLIFF keeps them on sdl:seg entries inside sdl:seg-defs, which this stub does not
        /// read.
        /// </summary>
        private void ReadProperties(XElement unit, ISegmentPairProperties properties)
        {
            ConfirmationLevel level;
            if (Enum.TryParse((string)unit.Attribute("conf") ?? string.Empty, true, out level))
            {
                properties.ConfirmationLevel = level;
            }

            properties.IsLocked = (string)unit.Attribute("locked") == "true";
            if (unit.Attribute("origin") == null && unit.Attribute("origin-system") == null && unit.Attribute("percent") == null)
            {
                return;
            }

            var origin = new TranslationOrigin
            {
                OriginType = (string)unit.Attribute("origin"),
                OriginSystem = (string)unit.Attribute("origin-system"),
                MatchPercent = byte.TryParse((string)unit.Attribute("percent"), out var percent) ? percent : (byte)0,
                IsStructureContextMatch = (string)unit.Attribute("struct-match") == "true"
            };
            foreach (var prop in unit.Elements(_ns + "prop-group").Where(g => (string)g.Attribute("name") == MetadataGroup).Elements(_ns + "prop"))
            {
                origin.SetMetaData((string)prop.Attribute("prop-type"), prop.Value);
            }

            properties.TranslationOrigin = origin;
        }

        private void ReadInline(XElement element, IAbstractMarkupDataContainer container)
        {
            if (element == null)
            {
                return;
            }

            foreach (var node in element.Nodes())
            {
                if (node is XText text)
                {
                    container.Add(new TextItem { Properties = new TextProperties { Text = text.Value } });
                    continue;
                }

                var child = node as XElement;
                if (child == null)
                {
                    continue;
                }

                switch (child.Name.LocalName)
                {
                    case "g":
                        var pair = new TagPair { StartTagProperties = new TagProperties { TagId = new TagId((string)child.Attribute("id")) } };
                        container.Add(pair);
                        ReadInline(child, pair);
                        break;
                    case "x":
                        container.Add(new PlaceholderTag
                        {
                            Properties = new TagProperties { TagId = new TagId((string)child.Attribute("id")), TextEquivalent = (string)child.Attribute("equiv-text") }
                        });
                        break;
                    case "mrk":
                        container.Add(ReadMarker(child));
                        break;
                    default:
                        ReadInline(child, container);
                        break;
                }
            }
        }

        private IAbstractMarkupData ReadMarker(XElement mrk)
        {
            var type = (string)mrk.Attribute("mtype") ?? string.Empty;
            var date = ParseDate((string)mrk.Attribute("date"));
            if (type == InsertType || type == DeleteType)
            {
                var revision = new RevisionMarker
                {
                    Properties = new RevisionProperties
                    {
                        RevisionType = type == InsertType ? RevisionType.Insert : RevisionType.Delete,
                        Author = (string)mrk.Attribute("author"),
                        Date = date
                    }
                };
                ReadInline(mrk, revision);
                return revision;
            }

            if (type == CommentType)
            {
                var comment = new CommentMarker { Comment = (string)mrk.Attribute("comment"), Author = (string)mrk.Attribute("author"), Date = date };
                ReadInline(mrk, comment);
                return comment;
            }

            if (type == ProtectedType)
            {
                var locked = new LockedContent();
                ReadInline(mrk, locked.Content);
                return locked;
            }

            var other = new OtherMarker { MarkerType = type };
            ReadInline(mrk, other);
            return other;
        }

        private void WriteUnit(ParagraphUnit unit, XElement element)
        {
            var pair = unit.SegmentPairs.First();
            var properties = pair.Properties;
            element.SetAttributeValue("conf", properties.ConfirmationLevel == ConfirmationLevel.Unspecified ? null : properties.ConfirmationLevel.ToString());
            element.SetAttributeValue("locked", properties.IsLocked ? "true" : null);
            WriteOrigin(element, properties.TranslationOrigin);

            var source = element.Element(_ns + "source") ?? AddChild(element, "source", null);
            source.RemoveNodes();
            source.Add(WriteInline(pair.Source));

            var target = element.Element(_ns + "target");
            if (target == null)
            {
                if (pair.Target.Count == 0)
                {
                    return;
                }

                target = AddChild(element, "target", source);
            }

            target.RemoveNodes();
            target.Add(WriteInline(pair.Target));
        }

        private void WriteOrigin(XElement element, ITranslationOrigin origin)
        {
            element.Elements(_ns + "prop-group").Where(g => (string)g.Attribute("name") == MetadataGroup).Remove();
            element.SetAttributeValue("origin", origin?.OriginType);
            element.SetAttributeValue("origin-system", origin?.OriginSystem);
            element.SetAttributeValue("percent", origin == null || origin.MatchPercent == 0 ? null : origin.MatchPercent.ToString(CultureInfo.InvariantCulture));
            element.SetAttributeValue("struct-match", origin != null && origin.IsStructureContextMatch ? "true" : null);
            var metadata = (origin as TranslationOrigin)?.MetaData;
            if (metadata == null || metadata.Count == 0)
            {
                return;
            }

            var group = new XElement(_ns + "prop-group", new XAttribute("name", MetadataGroup));
            foreach (var pair in metadata)
            {
                group.Add(new XElement(_ns + "prop", new XAttribute("prop-type", pair.Key), pair.Value ?? string.Empty));
            }

            element.Add(group);
        }

        private XElement AddChild(XElement unit, string name, XElement after)
        {
            var child = new XElement(_ns + name);
            if (after != null)
            {
                after.AddAfterSelf(child);
            }
            else
            {
                unit.AddFirst(child);
            }

            return child;
        }

        private IEnumerable<XNode> WriteInline(IAbstractMarkupDataContainer container)
        {
            foreach (var item in container)
            {
                switch (item)
                {
                    case IText text:
                        yield return new XText(text.Properties?.Text ?? string.Empty);
                        break;
                    case ITagPair pair:
                        yield return new XElement(_ns + "g", new XAttribute("id", pair.StartTagProperties?.TagId?.Id ?? string.Empty), WriteInline(pair));
                        break;
                    case IPlaceholderTag placeholder:
                        yield return new XElement(_ns + "x",
                            new XAttribute("id", placeholder.Properties?.TagId?.Id ?? string.Empty),
                            placeholder.Properties != null && placeholder.Properties.HasTextEquivalent ? new XAttribute("equiv-text", placeholder.Properties.TextEquivalent) : null);
                        break;
                    case IRevisionMarker revision:
                        yield return new XElement(_ns + "mrk",
                            new XAttribute("mtype", revision.Properties?.RevisionType == RevisionType.Delete ? DeleteType : InsertType),
                            revision.Properties?.Author == null ? null : new XAttribute("author", revision.Properties.Author),
                            revision.Properties?.Date == null ? null : new XAttribute("date", FormatDate(revision.Properties.Date.Value)),
                            WriteInline(revision));
                        break;
                    case CommentMarker comment:
                        yield return new XElement(_ns + "mrk",
                            new XAttribute("mtype", CommentType),
                            new XAttribute("comment", comment.Comment ?? string.Empty),
                            comment.Author == null ? null : new XAttribute("author", comment.Author),
                            comment.Date == null ? null : new XAttribute("date", FormatDate(comment.Date.Value)),
                            WriteInline(comment));
                        break;
                    case LockedContent locked:
                        yield return new XElement(_ns + "mrk", new XAttribute("mtype", ProtectedType), WriteInline(locked.Content));
                        break;
                    case OtherMarker other:
                        yield return new XElement(_ns + "mrk", new XAttribute("mtype", other.MarkerType ?? string.Empty), WriteInline(other));
                        break;
                    case IAbstractMarkupDataContainer nested:
                        foreach (var node in WriteInline(nested))
                        {
                            yield return node;
                        }

                        break;
                }
            }
        }

        private static DateTime? ParseDate(string value)
        {
            DateTime date;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) ? date : (DateTime?)null;
        }

        private static string FormatDate(DateTime date)
        {
            return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
