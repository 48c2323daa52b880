// Stand-in for the Trados Studio SDK, written from the add-in's callers only.
// The form a segment takes in an .sdltm's translation_units.source_segment / target_segment:
//   <Segment xml:space="preserve"><Elements>
//     <Text><Value>…</Value></Text>
//     <Tag><Type>Start</Type><Anchor>1</Anchor><AlignmentAnchor>1</AlignmentAnchor><TagID>…</TagID><TextEquivalent>…</TextEquivalent><CanHide>false</CanHide></Tag>
//   </Elements><CultureName>en-US</CultureName></Segment>
// which is what TM Cleaner's direct SQL (TmCleanerFileBasedTmDuplicateLookup) parses.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Sdl.LanguagePlatform.Core;

namespace Sdl.LanguagePlatform.TranslationMemoryApi
{
    internal static class SegmentXml
    {
        private static readonly XNamespace XmlNs = XNamespace.Xml;

        public static string ToXml(Segment segment)
        {
            var elements = new XElement("Elements");
            if (segment != null)
            {
                foreach (var element in segment.Elements)
                {
                    if (element is Text text)
                    {
                        elements.Add(new XElement("Text", new XElement("Value", text.Value ?? string.Empty)));
                    }
                    else if (element is Tag tag)
                    {
                        var xtag = new XElement("Tag",
                            new XElement("Type", tag.Type.ToString()),
                            new XElement("Anchor", tag.Anchor.ToString(CultureInfo.InvariantCulture)),
                            new XElement("AlignmentAnchor", tag.AlignmentAnchor.ToString(CultureInfo.InvariantCulture)));
                        if (!string.IsNullOrEmpty(tag.TagID))
                        {
                            xtag.Add(new XElement("TagID", tag.TagID));
                        }

                        if (!string.IsNullOrEmpty(tag.TextEquivalent))
                        {
                            xtag.Add(new XElement("TextEquivalent", tag.TextEquivalent));
                        }

                        xtag.Add(new XElement("CanHide", tag.CanHide ? "true" : "false"));
                        elements.Add(xtag);
                    }
                }
            }

            var root = new XElement("Segment",
                new XAttribute(XmlNs + "space", "preserve"),
                elements,
                new XElement("CultureName", segment?.Culture?.Name ?? string.Empty));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        public static Segment FromXml(string value, CultureInfo fallbackCulture)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf("<Segment", StringComparison.Ordinal) < 0)
            {
                var plain = new Segment(fallbackCulture);
                plain.Add(value ?? string.Empty);
                return plain;
            }

            var root = XElement.Parse(value, LoadOptions.PreserveWhitespace);
            var culture = LanguagePair.ToCulture((string)root.Element("CultureName")) ?? fallbackCulture;
            var segment = new Segment(culture);
            var elements = root.Element("Elements");
            if (elements == null)
            {
                return segment;
            }

            foreach (var element in elements.Elements())
            {
                if (element.Name.LocalName == "Text")
                {
                    segment.Add((string)element.Element("Value") ?? string.Empty);
                }
                else if (element.Name.LocalName == "Tag")
                {
                    TagType type;
                    Enum.TryParse((string)element.Element("Type") ?? string.Empty, true, out type);
                    int anchor;
                    int.TryParse((string)element.Element("Anchor"), NumberStyles.Integer, CultureInfo.InvariantCulture, out anchor);
                    int alignment;
                    int.TryParse((string)element.Element("AlignmentAnchor"), NumberStyles.Integer, CultureInfo.InvariantCulture, out alignment);
                    segment.Add(new Tag
                    {
                        Type = type,
                        Anchor = anchor,
                        AlignmentAnchor = alignment,
                        TagID = (string)element.Element("TagID"),
                        TextEquivalent = (string)element.Element("TextEquivalent"),
                        CanHide = string.Equals((string)element.Element("CanHide"), "true", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }

            return segment;
        }

        public static string FieldValuesToXml(Sdl.LanguagePlatform.TranslationMemory.FieldValues values)
        {
            if (values == null || values.Count == 0)
            {
                return string.Empty;
            }

            var root = new XElement("FieldValues", new XAttribute(XmlNs + "space", "preserve"));
            foreach (var value in values.Where(x => x != null && !string.IsNullOrEmpty(x.Name)))
            {
                root.Add(new XElement("FieldValue", new XAttribute("Name", value.Name), value.Value ?? string.Empty));
            }

            return root.ToString(SaveOptions.DisableFormatting);
        }

        public static Sdl.LanguagePlatform.TranslationMemory.FieldValues FieldValuesFromXml(string value)
        {
            var result = new Sdl.LanguagePlatform.TranslationMemory.FieldValues();
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }

            foreach (var element in XElement.Parse(value, LoadOptions.PreserveWhitespace).Elements("FieldValue"))
            {
                result.Add(new Sdl.LanguagePlatform.TranslationMemory.FieldValue((string)element.Attribute("Name"), element.Value));
            }

            return result;
        }
    }
}
