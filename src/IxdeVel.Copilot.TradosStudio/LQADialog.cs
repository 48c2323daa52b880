/*
 * Three Windows Forms dialogs are defined here. LQADialog splits a diff string marked with <ins>,
 * <del> and [#TAG…#] placeholders into chunks and renders them in a read-only preview. Each click
 * on an insert or delete toggles whether that edit is accepted. The apply button then joins the
 * chunks back into a string and passes it to the caller's callback. The shared _chunks list is
 * filled once by ParseDiffString; RenderLivePreview must run before the mouse handlers, because it
 * sets the spans they search. ExplainDialog shows an explanation with Markdown markers removed,
 * and LoadingDialog is a borderless, always-on-top notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public class LQADialog : Form
    {
        /// <summary>
        /// Receives the rebuilt diff string when the apply button is clicked; it may be null,
        /// because it is invoked with a null-conditional call.
        /// </summary>
        private Action<string> _applyAction;
        private RichTextBox rtbPreview;
        /// <summary>
        /// Both match lists are read only while the constructor builds the hint panel.
        /// </summary>
        private List<string> _termMatches;
        private List<string> _tmMatches;

        /// <summary>
        /// One piece of the diff string; StartIndex and EndIndex are its character span in the
        /// preview, recomputed on every render.
        /// </summary>
        private class DiffChunk
        {
            public string RawText { get; set; }       // 底层原文，如 <ins>Foo</ins>
            public string DisplayText { get; set; }   // 用户所见，如 Foo
            public bool IsInsert { get; set; }
            public bool IsDelete { get; set; }
            public bool IsTagOnly { get; set; }       // 保护下来的 XML 标签，不可交互
            public bool IsAccepted { get; set; } = true;
            public int StartIndex { get; set; }
            public int EndIndex { get; set; }
        }

        /// <summary>
        /// Chunks stay in the same order as the diff string, so the render pass and the apply pass
        /// both walk the text from left to right.
        /// </summary>
        private List<DiffChunk> _chunks = new List<DiffChunk>();

        public LQADialog(string diffString, List<string> termMatches, List<string> tmMatches, string aiResultText, Action<string> applyAction)
        {
            _applyAction = applyAction;
            _termMatches = termMatches;
            _tmMatches = tmMatches;
            this.Text = "IxdeVel Copilot AI LQA 深度质检 (所见即所得)";
            this.Size = new Size(650, 500);
            this.ShowIcon = false;
            // Manual positioning is required, otherwise the Location set in the Load handler would
            // be overridden by the default start position.
            this.StartPosition = FormStartPosition.Manual;

            // 核心要求：让弹窗始终出现在屏幕左下角
            this.Load += (s, e) => {
                // Aligns the form's bottom with the bottom of the primary working area: with a
                // working-area bottom of 1040 and a height of 500, the top edge lands at 540.
                var workingArea = Screen.PrimaryScreen.WorkingArea;
                this.Location = new Point(workingArea.Left, workingArea.Bottom - this.Height);
            };

            // 1. 顶部控制条
            Label lblHint = new Label()
            {
                Text = "💡 提示：直接用鼠标点击【红色】或【绿色】文字即可取消该项修改。\n再次点击可恢复。确认无误后点击下方应用。",
                Dock = DockStyle.Top,
                Height = 45,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.LightYellow,
                ForeColor = Color.DarkGoldenrod,
                Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold),
                Padding = new Padding(10, 0, 0, 0)
            };
            this.Controls.Add(lblHint);

            // 2. 顶部温馨提示面板
            RichTextBox rtbHint = new RichTextBox() 
            { 
                Dock = DockStyle.Top, 
                Height = 120, 
                ReadOnly = true, 
                BackColor = Color.Lavender, 
                BorderStyle = BorderStyle.None, 
                ScrollBars = RichTextBoxScrollBars.Vertical, 
                Font = new Font("Microsoft YaHei", 9f), 
                Padding = new Padding(10, 5, 10, 5) 
            };
            
            // Set when either the TM line or the adopted-term list is written; it decides both the
            // fallback message and whether the panel shrinks.
            bool hasHint = false;

            // 记忆库提示 (TM)
            if (_tmMatches != null && _tmMatches.Count > 0)
            {
                hasHint = true;
                // Selection color and font are set before AppendText, so the appended text takes
                // that formatting.
                rtbHint.SelectionColor = Color.DarkBlue;
                rtbHint.SelectionFont = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
                rtbHint.AppendText($"💡 记忆库：本次请求为 AI 提供了 {_tmMatches.Count} 条系统 TM 句段作为背景参考。\n");
            }
            
            // Terms count as adopted only in the "source ➔ target (pos)" form whose target appears
            // verbatim in the AI result; entries without " (" are skipped.
            if (_termMatches != null && _termMatches.Count > 0 && !string.IsNullOrEmpty(aiResultText))
            {
                List<string> adoptedTerms = new List<string>();
                foreach (var term in _termMatches)
                {
                    // 解析 " ➔ " ，拿到源词和目标词
                    if (term.Contains(" ➔ "))
                    {
                        // Only the text between the first and second arrow is used as the target;
                        // any further arrows are ignored.
                        var parts = term.Split(new string[] { " ➔ " }, StringSplitOptions.None);
                        if (parts.Length >= 2)
                        {
                            string srcTerm = parts[0].Trim();
                            // The target is not trimmed yet, because the part-of-speech split
                            // relies on the space before the parenthesis.
                            string tgtTerm = parts[1];
                            // 如果带有词性如 " (n.)"，只取前面的
                            if (tgtTerm.Contains(" ("))
                            {
                                // Example: "server ➔ 服务器 (n.)" gives "服务器"; if that exact text
                                // occurs in the AI result, "server ➔ 服务器" is listed as adopted.
                                string actualTgt = tgtTerm.Split(new string[] { " (" }, StringSplitOptions.None)[0].Trim();
                                // 判定是否被翻译包含了
                                if (aiResultText.Contains(actualTgt))
                                {
                                    adoptedTerms.Add($"{srcTerm} ➔ {actualTgt}");
                                }
                            }
                        }
                    }
                }

                if (adoptedTerms.Count > 0)
                {
                    hasHint = true;
                    // A blank separator line is added only when the TM line was already written
                    // above it.
                    if (_tmMatches != null && _tmMatches.Count > 0) rtbHint.AppendText("\n");
                    rtbHint.SelectionColor = Color.DarkGreen;
                    rtbHint.SelectionFont = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
                    rtbHint.AppendText($"📚 术语库采纳：本次润色采纳了以下术语：\n");
                    
                    foreach (var t in adoptedTerms)
                    {
                        rtbHint.SelectionColor = Color.Green;
                        rtbHint.SelectionFont = new Font("Microsoft YaHei", 8.5f);
                        rtbHint.AppendText($"   • {t}\n");
                    }
                }
            }

            if (!hasHint)
            {
                rtbHint.SelectionColor = Color.Gray;
                rtbHint.SelectionFont = new Font("Microsoft YaHei", 9f);
                rtbHint.AppendText($"📝 未检测到术语库或记忆库匹配。");
            }

            // 如果没有提示，缩小高度
            if (!hasHint) rtbHint.Height = 40;
            
            this.Controls.Add(rtbHint);

            // 3. 富文本交互区
            rtbPreview = new RichTextBox()
            {
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei", 12f),
                ReadOnly = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                Padding = new Padding(15),
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            // Both handlers hit-test against the chunk spans recorded by the latest render.
            rtbPreview.MouseUp += RtbPreview_MouseUp;
            rtbPreview.MouseMove += RtbPreview_MouseMove;
            this.Controls.Add(rtbPreview);
            // Docked Fill control must be frontmost so the Top and Bottom docked controls claim
            // their space first.
            rtbPreview.BringToFront();

            // 4. 底部应用按钮
            Panel pnlBottom = new Panel() { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(15, 10, 15, 10), BackColor = Color.WhiteSmoke };
            Button btnApply = new Button()
            {
                Text = "✅ 应用当前界面的修改到 Trados",
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnApply.FlatAppearance.BorderSize = 0;
            btnApply.Click += BtnApply_Click;
            pnlBottom.Controls.Add(btnApply);
            this.Controls.Add(pnlBottom);

            // Parsing must come first: rendering walks _chunks and assigns the spans that the
            // mouse handlers and the apply pass rely on.
            ParseDiffString(diffString);
            RenderLivePreview();
            UiLanguageService.ApplyControlLanguage(this);
            // The title is set after ApplyControlLanguage, so this English title is the one that
            // remains on non-Chinese UIs.
            if (!UiLanguageService.IsChinese)
                this.Text = "IxdeVel Copilot AI LQA Deep Review";
        }

        /// <summary>
        /// Split with a capturing group keeps the matched markers in the result, interleaved with
        /// the plain text between them; empty pieces from adjacent markers are dropped.
        /// </summary>
        private void ParseDiffString(string diff)
        {
            // 利用正则提取 <ins>, <del> 以及 tag 保护块
            string pattern = @"(<ins>[\s\S]*?</ins>|<del>[\s\S]*?</del>|\[#TAG\d+#\]|\[#/TAG#\])";
            // The lazy quantifiers end each insert or delete at its first closing marker, and
            // [\s\S] lets a marked span cross line breaks.
            var parts = Regex.Split(diff, pattern);
            foreach (var part in parts)
            {
                // Adjacent markers, or a marker at either end of the string, produce empty pieces
                // that would otherwise become zero-width chunks.
                if (string.IsNullOrEmpty(part)) continue;
                var chunk = new DiffChunk { RawText = part };
                if (part.StartsWith("<ins>"))
                {
                    chunk.IsInsert = true;
                    // Every occurrence of both markers is removed from the piece, so DisplayText
                    // holds only the visible edit text.
                    chunk.DisplayText = part.Replace("<ins>", "").Replace("</ins>", "");
                }
                else if (part.StartsWith("<del>"))
                {
                    chunk.IsDelete = true;
                    chunk.DisplayText = part.Replace("<del>", "").Replace("</del>", "");
                }
                else if (part.StartsWith("[#TAG") || part == "[#/TAG#]")
                {
                    chunk.IsTagOnly = true;
                    // Tags are hidden in the preview but kept as raw text so BtnApply_Click puts
                    // them back unchanged.
                    chunk.DisplayText = ""; // 在编辑模式下隐去
                }
                else
                {
                    // For plain text, RawText and DisplayText are the same, so apply reproduces it
                    // unchanged.
                    chunk.DisplayText = part;
                }
                _chunks.Add(chunk);
            }
        }

        private void RenderLivePreview()
        {
            // Clearing resets TextLength to zero, so the first chunk's span starts at 0 on every
            // render.
            rtbPreview.Clear();
            var baseFont = rtbPreview.Font;
            var acceptedInsertFont = new Font(baseFont, FontStyle.Bold | FontStyle.Underline); // 待采纳的新增（强调）
            
            var acceptedDeleteFont = new Font(baseFont, FontStyle.Strikeout);
            // A rejected insert shows as light-gray strikethrough, while a rejected delete falls
            // back to the normal base font, matching plain text.
            var rejectedInsertFont = new Font(baseFont, FontStyle.Strikeout);

            foreach (var chunk in _chunks)
            {
                // Tag chunks get an empty span, so clicks and the hover test never find them.
                chunk.StartIndex = rtbPreview.TextLength;

                if (chunk.IsTagOnly) {
                     // 剔除 TAG，不渲染
                } else if (chunk.IsInsert) {
                    if (chunk.IsAccepted) {
                         // 接受插入：绿色加粗下划线
                         AppendText(chunk.DisplayText, Color.Green, acceptedInsertFont);
                    } else {
                         // 拒绝插入：灰色显示
                         AppendText(chunk.DisplayText, Color.LightGray, rejectedInsertFont);
                    }
                } else if (chunk.IsDelete) {
                    if (chunk.IsAccepted) {
                         // 接受删除：红色删除线显示
                         AppendText(chunk.DisplayText, Color.Red, acceptedDeleteFont);
                    } else {
                         // 拒绝删除：黑色正常显示
                         AppendText(chunk.DisplayText, Color.Black, baseFont);
                    }
                } else {
                    AppendText(chunk.DisplayText, Color.Black, baseFont);
                }

                // EndIndex is exclusive: "Foo" appended at length 10 spans 10 to 13, and index 13
                // belongs to the next chunk.
                chunk.EndIndex = rtbPreview.TextLength;
            }
        }

        private void AppendText(string text, Color color, Font font)
        {
            // Moving the caret to the end with an empty selection makes the color and font apply
            // only to the text appended next.
            rtbPreview.SelectionStart = rtbPreview.TextLength;
            rtbPreview.SelectionLength = 0;
            rtbPreview.SelectionColor = color;
            rtbPreview.SelectionFont = font;
            rtbPreview.AppendText(text);
        }

        private void RtbPreview_MouseMove(object sender, MouseEventArgs e)
        {
            // GetCharIndexFromPosition returns the character nearest the pointer, so the pointer
            // counts as over a chunk even slightly beside its glyphs.
            int index = rtbPreview.GetCharIndexFromPosition(e.Location);
            // Only insert and delete chunks are clickable; plain text and tags are ignored.
            var chunk = _chunks.FirstOrDefault(c => index >= c.StartIndex && index < c.EndIndex && (c.IsInsert || c.IsDelete));
            rtbPreview.Cursor = chunk != null ? Cursors.Hand : Cursors.Default;
        }

        private void RtbPreview_MouseUp(object sender, MouseEventArgs e)
        {
            int index = rtbPreview.GetCharIndexFromPosition(e.Location);
            // Uses the same span lookup as the hover test, so the hand cursor and the clickable
            // area always agree.
            var chunk = _chunks.FirstOrDefault(c => index >= c.StartIndex && index < c.EndIndex && (c.IsInsert || c.IsDelete));
            if (chunk != null)
            {
                // 切换状态并局部刷新
                chunk.IsAccepted = !chunk.IsAccepted;
                // The whole preview is rebuilt because style changes shift no text but every span
                // is recomputed in one pass.
                RenderLivePreview();
            }
        }

        /// <summary>
        /// Accepted edits keep their ins or del markup; a rejected insert is dropped, and a
        /// rejected delete keeps its text without markup.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            // 按照最终 Boolean 状态拼接成最终文本
            StringBuilder finalSb = new StringBuilder();
            // Example: "a", a rejected <ins>b</ins> and a rejected <del>c</del> produce "ac".
            foreach (var chunk in _chunks)
            {
                if (chunk.IsTagOnly) {
                    // Hidden tag placeholders are written back verbatim, which keeps their
                    // positions among the edits.
                    finalSb.Append(chunk.RawText);
                } else if (chunk.IsInsert) {
                    // 如果接受了插入，保留带 <ins> 标记的原始文本
                    if (chunk.IsAccepted) finalSb.Append(chunk.RawText);
                } else if (chunk.IsDelete) {
                    // 如果接受删除，保留带 <del> 标记的原始文本
                    if (chunk.IsAccepted) finalSb.Append(chunk.RawText);
                    // 如果拒绝了删除（选择保留），则退回纯态文字，而非带有 <del> 的标记
                    else finalSb.Append(chunk.DisplayText);
                } else {
                    // Plain text is written back verbatim.
                    finalSb.Append(chunk.RawText);
                }
            }
            
            // The callback receives a string that still contains the accepted <ins> and <del>
            // markup for the caller to handle.
            _applyAction?.Invoke(finalSb.ToString());
            // Closes even when no apply action was given.
            this.Close();
        }
    }

    /// <summary>
    /// Read-only viewer for an explanation text, placed in the lower-left corner above other
    /// windows.
    /// </summary>
    public class ExplainDialog : Form
    {
        public ExplainDialog(string explanation)
        {
            this.Text = "💡 AI 原文解读";
            this.Size = new Size(500, 300);
            // TopMost keeps the explanation visible over the host application while the user keeps
            // working there.
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // Offset 20 pixels from the left and bottom edges: with a working-area bottom of 1040
            // and a height of 300, the top edge is at 720.
            this.Location = new Point(workingArea.Left + 20, workingArea.Bottom - this.Height - 20);

            // Markdown markers are stripped character-wise, so a literal asterisk, hash or
            // backtick in the explanation is also removed; a null explanation throws here.
            string cleanExp = System.Text.RegularExpressions.Regex.Replace(explanation, @"(\*\*|\*|#|`)", "");

            // The box fills the whole form because it is the only control.
            RichTextBox rtb = new RichTextBox()
            {
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = cleanExp,
                Font = new Font("Microsoft YaHei", 11f),
                BackColor = Color.WhiteSmoke,
                Padding = new Padding(15)
            };
            this.Controls.Add(rtb);
            UiLanguageService.ApplyControlLanguage(this);
            if (!UiLanguageService.IsChinese)
                this.Text = "AI Source Explanation";
        }
    }

    /// <summary>
    /// Borderless, always-on-top notice centered on the screen; it has no close button, so the code
    /// that shows it must also close it.
    /// </summary>
    public class LoadingDialog : Form
    {
        public LoadingDialog()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.Size = new Size(260, 50);
            // CenterScreen needs no Load handler, unlike the two dialogs that are placed manually.
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.BackColor = Color.LightYellow;

            Label lbl = new Label()
            {
                Text = "⏳ AI 正在拼命思考中，请稍候...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold),
                ForeColor = Color.DarkOrange
            };

            // A borderless form has no frame, so a border is drawn on each paint.
            this.Paint += (s, e) => {
                ControlPaint.DrawBorder(e.Graphics, this.ClientRectangle, Color.Orange, ButtonBorderStyle.Solid);
            };

            this.Controls.Add(lbl);
            // Called after the label is added, so the label is included when the language setting
            // is applied to the form's controls.
            UiLanguageService.ApplyControlLanguage(this);
        }
    }
}
