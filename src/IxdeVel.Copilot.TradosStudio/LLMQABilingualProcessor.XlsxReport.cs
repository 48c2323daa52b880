/*
 * Writes the QA issues to a single-sheet .xlsx workbook with the Open XML SDK. WriteXlsxReport
 * creates the package and installs the stylesheet from BuildReportStylesheet and the column widths
 * from BuildReportColumns. It then writes a bold header row, one row per issue from
 * OrderedReportIssues, and an AutoFilter over the used range. The style indices passed to
 * CreateTextCell and CreateRichTextCell are positions in the CellFormats list built here, so the
 * two must change together.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        private void WriteXlsxReport(string xlsxPath)
        {
            // The package is flushed and closed when this using block ends, so every part must be
            // filled in and saved inside it.
            using (var document = SpreadsheetDocument.Create(xlsxPath, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                stylesPart.Stylesheet = BuildReportStylesheet();
                // The stylesheet is saved explicitly before the worksheet is built, so its part is
                // complete on its own.
                stylesPart.Stylesheet.Save();

                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var sheetData = new SheetData();
                // SpreadsheetML requires Columns to come before SheetData, and the AutoFilter
                // appended later must come after SheetData; the constructor order here keeps that
                // sequence.
                var worksheet = new Worksheet(
                    BuildReportColumns(),
                    sheetData);

                // There are eighteen headers, filling columns A through R; the AutoFilter
                // reference and the column width ranges both assume exactly this count.
                var headers = new[]
                {
                    "FileName",
                    "SegmentId",
                    "Severity",
                    "IssueType",
                    "Confidence",
                    "RuleSource",
                    "AI Review",
                    "AutoApplied",
                    "SkipReason",
                    "Source",
                    "Target",
                    "SuggestedTarget",
                    "SourceFocus",
                    "TargetFocus",
                    "SuggestedTargetFocus",
                    "LocatorSummary",
                    "Evidence",
                    "Explanation"
                };

                var headerRow = new Row();
                foreach (var header in headers)
                {
                    // Style index 1 is the header format: bold font on the light gray fill.
                    headerRow.Append(CreateTextCell(header, 1));
                }

                sheetData.Append(headerRow);

                foreach (var issue in OrderedReportIssues())
                {
                    var visualData = BuildIssueVisualData(issue);
                    // Every cell in an issue row gets the same style index, so the whole row
                    // shares one tint.
                    var severityStyle = GetSeverityStyleIndex(issue.Severity);
                    var row = new Row();
                    row.Append(CreateTextCell(issue.FileName, severityStyle));
                    row.Append(CreateTextCell(issue.SegmentId, severityStyle));
                    row.Append(CreateTextCell(issue.Severity, severityStyle));
                    row.Append(CreateTextCell(issue.IssueType, severityStyle));
                    // Confidence is written as text with two decimals, for example 0.8 becomes
                    // "0.80", using the current culture's decimal separator.
                    row.Append(CreateTextCell(issue.Confidence.ToString("0.00"), severityStyle));
                    row.Append(CreateTextCell(issue.RuleSource, severityStyle));
                    row.Append(CreateTextCell(BuildAiReviewSummary(issue), severityStyle));
                    row.Append(CreateTextCell(issue.AutoApplied.ToString(), severityStyle));
                    row.Append(CreateTextCell(issue.SkipReason, severityStyle));
                    // The source, target and suggested cells carry highlight runs from
                    // BuildIssueVisualData, while the focus columns that follow get plain text.
                    row.Append(CreateRichTextCell(visualData.SourceText, visualData.SourceHighlights, severityStyle));
                    row.Append(CreateRichTextCell(visualData.TargetText, visualData.TargetHighlights, severityStyle));
                    row.Append(CreateRichTextCell(visualData.SuggestedText, visualData.SuggestedHighlights, severityStyle));
                    row.Append(CreateTextCell(visualData.SourceFocusText, severityStyle));
                    row.Append(CreateTextCell(visualData.TargetFocusText, severityStyle));
                    row.Append(CreateTextCell(visualData.SuggestedFocusText, severityStyle));
                    row.Append(CreateTextCell(visualData.LocatorSummary, severityStyle));
                    row.Append(CreateTextCell(issue.Evidence, severityStyle));
                    row.Append(CreateTextCell(issue.Explanation, severityStyle));
                    sheetData.Append(row);
                }

                // The range covers the header plus one row per entry in _issues, so five issues
                // give A1:R6 and none gives A1:R1. It matches the written rows only when
                // OrderedReportIssues yields one row per entry in _issues.
                worksheet.Append(new AutoFilter
                {
                    Reference = "A1:R" + Math.Max(1, (_issues.Count + 1)).ToString()
                });
                worksheetPart.Worksheet = worksheet;
                worksheetPart.Worksheet.Save();

                // The Sheet entry links to the worksheet part through its relationship id; without
                // it Excel would show no sheet even though the part exists.
                var sheets = workbookPart.Workbook.AppendChild(new Sheets());
                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = "IxdeVel Copilot AI QA"
                });

                workbookPart.Workbook.Save();
            }
        }

        /// <summary>
        /// Fonts: 0 is the default and 1 is bold. Fills 0 and 1 fill the two reserved slots (none
        /// and gray125) that spreadsheet readers expect first, so the custom solid colours start at
        /// fill 2.
        /// </summary>
        private static Stylesheet BuildReportStylesheet()
        {
            var fonts = new Fonts(
                new Font(),
                new Font(new Bold()));

            var fills = new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                CreateSolidFill("FFF4F4F4"),
                CreateSolidFill("FFFFD6D6"),
                CreateSolidFill("FFFFE8CC"),
                CreateSolidFill("FFFFF7CC"),
                CreateSolidFill("FFEEF6FF"));

            var borders = new Borders(new Border());

            // Cell format 0 is the default and 1 is the header. Formats 2 to 5 map to fills 3 to 6
            // with wrapping and top alignment. Format 6 wraps and aligns to the top but has no
            // fill.
            var cellFormats = new CellFormats(
                new CellFormat(),
                new CellFormat
                {
                    FontId = 1,
                    FillId = 2,
                    BorderId = 0,
                    ApplyFont = true,
                    ApplyFill = true
                },
                new CellFormat
                {
                    FillId = 3,
                    BorderId = 0,
                    ApplyFill = true,
                    ApplyAlignment = true,
                    Alignment = new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }
                },
                new CellFormat
                {
                    FillId = 4,
                    BorderId = 0,
                    ApplyFill = true,
                    ApplyAlignment = true,
                    Alignment = new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }
                },
                new CellFormat
                {
                    FillId = 5,
                    BorderId = 0,
                    ApplyFill = true,
                    ApplyAlignment = true,
                    Alignment = new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }
                },
                new CellFormat
                {
                    FillId = 6,
                    BorderId = 0,
                    ApplyFill = true,
                    ApplyAlignment = true,
                    Alignment = new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }
                },
                new CellFormat
                {
                    BorderId = 0,
                    ApplyAlignment = true,
                    Alignment = new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }
                });

            return new Stylesheet(fonts, fills, borders, cellFormats);
        }

        /// <summary>
        /// The colour is an ARGB hex string. A solid pattern paints with its foreground colour, and
        /// background indexed 64 is the system foreground entry.
        /// </summary>
        private static Fill CreateSolidFill(string rgb)
        {
            return new Fill(new PatternFill(
                new ForegroundColor { Rgb = rgb },
                new BackgroundColor { Indexed = 64 })
            {
                PatternType = PatternValues.Solid
            });
        }

        private static Columns BuildReportColumns()
        {
            return new Columns(
                new Column { Min = 1, Max = 1, Width = 28, CustomWidth = true },
                new Column { Min = 2, Max = 6, Width = 14, CustomWidth = true },
                new Column { Min = 7, Max = 9, Width = 24, CustomWidth = true },
                new Column { Min = 10, Max = 12, Width = 44, CustomWidth = true },
                new Column { Min = 13, Max = 16, Width = 36, CustomWidth = true },
                new Column { Min = 17, Max = 18, Width = 42, CustomWidth = true });
        }

        /// <summary>
        /// A null value becomes an empty cell. Preserve keeps leading and trailing whitespace that
        /// XML readers could otherwise drop. Inline strings mean no shared string table part is
        /// needed.
        /// </summary>
        private static Cell CreateTextCell(string text, uint styleIndex)
        {
            return new Cell(new InlineString(new Text(text ?? string.Empty)
            {
                Space = SpaceProcessingModeValues.Preserve
            }))
            {
                DataType = CellValues.InlineString,
                StyleIndex = styleIndex
            };
        }
    }
}
