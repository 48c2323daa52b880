/*
 * Extends RichTextBox to edit one segment's review text while keeping the offset of each protected
 * tag in step with edits. SetProjection seeds a position list from the projection's tag starts.
 * OnTextChanged diffs the previous text against the current text to shift those positions or drop
 * them. Key handling refuses deletes, typing, cut and paste that overlap a tag showing a text
 * equivalent. TryResolveProjectionText later splices each tag's marker back in at its tracked
 * offset, and a paint hook overlays glyphs for spaces, tabs and line breaks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    /// <summary>
    /// Segment editor of the review header. It shows the review text of a projection: structural
    /// native tags take no characters and tags with a text equivalent show that text, so copy, cut
    /// and the selection are always tag-free. Each tag's place in the text is followed through the
    /// edits, so the native candidate can put the original markers back; a text-equivalent tag
    /// cannot be typed over.
    /// </summary>
    internal sealed class TmCleanerSegmentEditorControl : RichTextBox
    {
        /// <summary>
        /// Windows WM_PAINT message; WndProc draws the non-printing glyphs only after the base
        /// control has handled this message.
        /// </summary>
        private const int WmPaint = 0x000F;
        private TmCleanerSegmentProjection _projection;
        /// <summary>
        /// Parallel to _projection.Tags by index: the tag's start offset in the shown text, or -1
        /// once the tag is null or an edit has gone through its place.
        /// </summary>
        private List<int> _tagPositions = new List<int>();
        /// <summary>
        /// Text as of the previous OnTextChanged; TrackTagPositions diffs it against the new text
        /// to find the edited range.
        /// </summary>
        private string _lastText = string.Empty;
        /// <summary>
        /// Starts at -1, which GetPreferredContentHeight never returns (its result is at least 12),
        /// so the first check always raises ContentHeightChanged.
        /// </summary>
        private int _lastPreferredHeight = -1;
        private bool _showNonPrintingCharacters;

        public TmCleanerSegmentEditorControl()
        {
            Multiline = true;
            WordWrap = true;
            DetectUrls = false;
            HideSelection = false;
            ScrollBars = RichTextBoxScrollBars.Vertical;
            BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>Raised when the height the content needs has changed.</summary>
        public event EventHandler ContentHeightChanged;

        /// <summary>Raised when an edit that would change a protected tag was refused.</summary>
        public event EventHandler ProtectedTagEditBlocked;

        public bool HasProtectedTags
        {
            // True whenever the list has entries, even if they are null or zero-width.
            get { return _projection != null && _projection.Tags != null && _projection.Tags.Count > 0; }
        }

        public bool ShowNonPrintingCharacters
        {
            get { return _showNonPrintingCharacters; }
            set
            {
                if (_showNonPrintingCharacters == value)
                {
                    return;
                }

                _showNonPrintingCharacters = value;
                // Repaint so WndProc adds or leaves out the glyph overlay.
                Invalidate();
            }
        }

        public void SetProjection(TmCleanerSegmentProjection projection)
        {
            // After this line _projection is never null until SetPlainText clears it.
            _projection = projection ?? new TmCleanerSegmentProjection();
            var text = _projection.ReviewText ?? string.Empty;
            // Offsets are clamped into the text: with text length 20, a ReviewStart of 50 becomes
            // 20 and -3 becomes 0; a null tag gets -1 and counts as lost.
            _tagPositions = (_projection.Tags ?? new List<TmCleanerNativeTagInfo>())
                .Select(x => x == null ? -1 : Math.Max(0, Math.Min(text.Length, x.ReviewStart)))
                .ToList();
            // _lastText is set before Text so the OnTextChanged raised by the assignment sees
            // equal strings and leaves the new positions unshifted.
            _lastText = text;
            Text = text;
            ClearHighlights();
        }

        public void SetPlainText(string text)
        {
            // With no projection, TouchesProtectedTag never blocks and TryResolveProjectionText
            // returns the text unchanged.
            _projection = null;
            _tagPositions = new List<int>();
            _lastText = text ?? string.Empty;
            Text = _lastText;
            ClearHighlights();
        }

        /// <summary>
        /// false: the text as shown (review text). true: the shown text with every native marker
        /// put back where its tag now stands; when an edit went through a tag's place, the plain
        /// text is returned and the write side recovers the markers from the template.
        /// </summary>
        public bool TryResolveProjectionText(bool nativeCandidate, out string text, out string error)
        {
            error = string.Empty;
            text = Text ?? string.Empty;
            // The out text is always set and the method always returns true; only the splicing
            // differs.
            if (!nativeCandidate || !HasProtectedTags)
            {
                return true;
            }

            var tags = _projection.Tags;
            // One lost tag is enough to return the whole shown text without any marker.
            if (_tagPositions.Count != tags.Count || _tagPositions.Any(x => x < 0))
            {
                return true;
            }

            var builder = new StringBuilder();
            var copyIndex = 0;
            for (var i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                // Max(copyIndex, …) keeps offsets from going backwards, so the Append count is
                // never negative. Example: "Hello World", tag0 at 5 width 0 marker "<b/>", tag1 at
                // 6 width 5 marker "<x/>" gives "Hello<b/> <x/>".
                var position = Math.Max(copyIndex, Math.Min(text.Length, _tagPositions[i]));
                builder.Append(text, copyIndex, position - copyIndex);
                builder.Append(tag == null ? string.Empty : tag.Marker ?? string.Empty);
                var covered = tag == null ? 0 : Math.Max(0, tag.ReviewLength);
                // The tag's text equivalent is skipped because the marker replaces it; Min keeps
                // copyIndex inside the text.
                copyIndex = Math.Min(text.Length, position + covered);
            }

            builder.Append(text, copyIndex, text.Length - copyIndex);
            text = builder.ToString();
            return true;
        }

        public void ApplyHighlights(IEnumerable<TmCleanerFindingSpan> spans)
        {
            // Highlighting works by selecting each span, so the user's selection is saved and
            // restored at the end.
            var start = SelectionStart;
            var length = SelectionLength;
            ClearHighlights();
            foreach (var span in spans ?? Enumerable.Empty<TmCleanerFindingSpan>())
            {
                // Spans starting outside the text are skipped; a span running past the end is
                // clipped to TextLength.
                if (span == null || span.Length <= 0 || span.Start < 0 || span.Start >= TextLength)
                {
                    continue;
                }

                Select(span.Start, Math.Min(span.Length, TextLength - span.Start));
                // Context spans get the soft primary colour; Missing spans get the High severity
                // colour and every other role gets Medium.
                SelectionBackColor = span.Role == TmCleanerSpanRole.Context
                    ? TmCleanerUiTheme.PrimarySoft
                    : TmCleanerUiTheme.SeveritySoftColor(span.Role == TmCleanerSpanRole.Missing ? "High" : "Medium");
            }

            Select(Math.Min(start, TextLength), length);
        }

        public int GetPreferredContentHeight()
        {
            // Measures at the client width less 8 (at least 40). The appended space lets empty
            // text, or a trailing newline, still measure as a line; 12 pixels are added for
            // padding.
            var width = Math.Max(40, ClientSize.Width - 8);
            var size = TextRenderer.MeasureText((Text ?? string.Empty) + " ", Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            return size.Height + 12;
        }

        public bool TrySelectPlainTextForSelfTest(string text)
        {
            // Selects the first ordinal match only.
            var index = string.IsNullOrEmpty(text) ? -1 : (Text ?? string.Empty).IndexOf(text, StringComparison.Ordinal);
            if (index < 0)
            {
                return false;
            }

            Focus();
            Select(index, text.Length);
            return true;
        }

        public void InvokeCopyShortcutForSelfTest()
        {
            // Goes through the same shortcut handler the keyboard uses, with no window message.
            ProcessCmdKey(Keys.Control | Keys.C);
        }

        public void InvokeCutShortcutForSelfTest()
        {
            ProcessCmdKey(Keys.Control | Keys.X);
        }

        public void InvokeSelectAllShortcutForSelfTest()
        {
            ProcessCmdKey(Keys.Control | Keys.A);
        }

        public bool FocusFirstTextRunForSelfTest()
        {
            Focus();
            Select(0, 0);
            return TextLength > 0;
        }

        public bool HasFullLogicalSelectionForSelfTest()
        {
            return TextLength > 0 && SelectionStart == 0 && SelectionLength == TextLength;
        }

        public bool InvokeDragAcrossTagsForSelfTest()
        {
            Focus();
            Select(0, TextLength);
            // True only when some tag sits strictly inside the text and the whole text ended up
            // selected.
            return _tagPositions.Any(x => x > 0 && x < TextLength) && SelectionLength == TextLength;
        }

        public bool InvokeInsertTextAtPlainTextOffsetForSelfTest(string text, int offset, string insertion, out string actualText, out int actualCaret)
        {
            // Replaces the content and drops the projection, and leaves the control editable
            // afterwards.
            SetPlainText(text);
            ReadOnly = false;
            Focus();
            Select(Math.Max(0, Math.Min(offset, TextLength)), 0);
            SelectedText = insertion ?? string.Empty;
            actualText = Text;
            actualCaret = SelectionStart;
            return true;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The control's own handler runs first; the base only sees keys it did not take, so
            // the built-in rich-text clipboard handling never runs for these shortcuts.
            return ProcessCmdKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        private bool ProcessCmdKey(Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.A))
            {
                SelectAll();
                return true;
            }

            if (keyData == (Keys.Control | Keys.C) || keyData == (Keys.Control | Keys.Insert))
            {
                // Nothing selected copies the whole segment; the text never holds tag markers.
                CopyPlainText(SelectionLength > 0 ? SelectedText : Text);
                return true;
            }

            if (keyData == (Keys.Control | Keys.X) || keyData == (Keys.Shift | Keys.Delete))
            {
                // Refused silently when read-only, empty or over a tag, but still returns true so
                // the base cut never runs. No ProtectedTagEditBlocked event is raised here.
                if (!ReadOnly && SelectionLength > 0 && !TouchesProtectedTag(SelectionStart, SelectionLength))
                {
                    CopyPlainText(SelectedText);
                    SelectedText = string.Empty;
                }

                return true;
            }

            if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert))
            {
                // With no selection the overlap test is true only when the caret lies strictly
                // inside a tag's text equivalent. Only Unicode plain text is pasted.
                if (!ReadOnly && !TouchesProtectedTag(SelectionStart, SelectionLength) && Clipboard.ContainsText())
                {
                    SelectedText = Clipboard.GetText(TextDataFormat.UnicodeText);
                }

                return true;
            }

            return false;
        }

        private static void CopyPlainText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Clipboard errors, such as another process holding the clipboard, are swallowed; the
            // copy then does nothing.
            try { Clipboard.SetText(text, TextDataFormat.UnicodeText); }
            catch { }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With no selection, Backspace checks the character before the caret and Delete the
            // one after it. Example: a tag at 3 with width 2 and the caret at 5: Backspace tests
            // (4,1) and is blocked; with the caret at 3, Backspace tests (2,1) and passes.
            if (!ReadOnly && (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete))
            {
                var start = SelectionStart;
                var length = SelectionLength;
                if (length == 0)
                {
                    start = e.KeyCode == Keys.Back ? start - 1 : start;
                    length = 1;
                }

                // Backspace at offset 0 gives start -1, which skips the check.
                if (start >= 0 && TouchesProtectedTag(start, length))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    OnProtectedTagEditBlocked();
                    return;
                }
            }

            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Only the replacement of a selection is checked here; control characters are left to
            // OnKeyDown, and typing at a bare caret reaches the base and is settled by
            // TrackTagPositions.
            if (!ReadOnly && !char.IsControl(e.KeyChar) && SelectionLength > 0 && TouchesProtectedTag(SelectionStart, SelectionLength))
            {
                e.Handled = true;
                OnProtectedTagEditBlocked();
                return;
            }

            base.OnKeyPress(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Positions are tracked against _lastText before it is overwritten, and before
            // TextChanged handlers run, so they see current offsets.
            TrackTagPositions(_lastText, Text ?? string.Empty);
            _lastText = Text ?? string.Empty;
            base.OnTextChanged(e);
            RaiseContentHeightIfChanged();
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            RaiseContentHeightIfChanged();
        }

        protected override void WndProc(ref Message m)
        {
            // The overlay is drawn after the base paint, because the base paint would cover it if
            // it were drawn first.
            base.WndProc(ref m);
            if (m.Msg == WmPaint && _showNonPrintingCharacters && IsHandleCreated)
            {
                DrawNonPrintingCharacters();
            }
        }

        /// <summary>
        /// A tag's place moves with the text before it. An edit that covers a tag's place (or
        /// the text equivalent it shows) loses that tag (-1).
        /// </summary>
        private void TrackTagPositions(string oldText, string newText)
        {
            if (_tagPositions.Count == 0 || string.Equals(oldText, newText, StringComparison.Ordinal))
            {
                return;
            }

            // The common prefix and suffix bound the replaced range; the suffix stops at max -
            // prefix so the two never overlap. Example: "abcXdef" to "abcYYdef" gives prefix 3,
            // suffix 3, changedEnd 4, delta +1.
            var prefix = 0;
            var max = Math.Min(oldText.Length, newText.Length);
            while (prefix < max && oldText[prefix] == newText[prefix])
            {
                prefix++;
            }

            var suffix = 0;
            while (suffix < max - prefix && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix])
            {
                suffix++;
            }

            var changedEnd = oldText.Length - suffix;
            var delta = newText.Length - oldText.Length;
            for (var i = 0; i < _tagPositions.Count; i++)
            {
                var position = _tagPositions[i];
                var covered = _projection == null || _projection.Tags[i] == null ? 0 : Math.Max(0, _projection.Tags[i].ReviewLength);
                if (position < 0)
                {
                    continue;
                }

                // A tag ending at or before the first changed character stays. Inserting "X" into
                // "abcdef" at 3 leaves a zero-width tag at 3 in place, so the new text lands after
                // it.
                if (position + covered <= prefix)
                {
                    continue;
                }

                // Tags starting at or after the end of the replaced range move by delta: in the
                // example above a tag at 5 moves to 6.
                if (position >= changedEnd)
                {
                    _tagPositions[i] = position + delta;
                    continue;
                }

                // Any other tag overlaps the replaced range and is marked lost.
                _tagPositions[i] = -1;
            }
        }

        private bool TouchesProtectedTag(int start, int length)
        {
            if (_projection == null || _projection.Tags == null)
            {
                return false;
            }

            for (var i = 0; i < _tagPositions.Count && i < _projection.Tags.Count; i++)
            {
                var tag = _projection.Tags[i];
                var covered = tag == null ? 0 : Math.Max(0, tag.ReviewLength);
                // Half-open overlap test. Zero-width structural tags and lost tags never block; a
                // zero-width tag can only be lost through TrackTagPositions.
                if (covered > 0 && _tagPositions[i] >= 0 && start < _tagPositions[i] + covered && _tagPositions[i] < start + length)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnProtectedTagEditBlocked()
        {
            var handler = ProtectedTagEditBlocked;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaiseContentHeightIfChanged()
        {
            // Called on text change and resize; the event fires only when the measured height
            // differs from the last one.
            var height = GetPreferredContentHeight();
            if (height == _lastPreferredHeight)
            {
                return;
            }

            _lastPreferredHeight = height;
            var handler = ContentHeightChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ClearHighlights()
        {
            var start = SelectionStart;
            var length = SelectionLength;
            // Resets the background of the whole text to the control's BackColor, then restores
            // the saved selection.
            SelectAll();
            SelectionBackColor = BackColor;
            Select(Math.Min(start, TextLength), length);
        }

        private void DrawNonPrintingCharacters()
        {
            var text = Text ?? string.Empty;
            // A fresh Graphics is created after each paint. Each glyph is drawn at the top-left of
            // its character: a middle dot for a space, a degree sign for a no-break space, an
            // arrow for a tab and a pilcrow for a newline.
            using (var graphics = CreateGraphics())
            using (var brush = new SolidBrush(TmCleanerUiTheme.SubtleText))
            {
                for (var i = 0; i < text.Length; i++)
                {
                    var glyph = text[i] == ' ' ? "·" : text[i] == '\u00A0' ? "°" : text[i] == '\t' ? "→" : text[i] == '\n' ? "¶" : null;
                    if (glyph == null)
                    {
                        continue;
                    }

                    var point = GetPositionFromCharIndex(i);
                    graphics.DrawString(glyph, Font, brush, point.X, point.Y);
                }
            }
        }
    }
}
