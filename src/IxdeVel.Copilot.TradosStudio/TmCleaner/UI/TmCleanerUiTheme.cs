/*
 * Gives the TM cleaner's WinForms screens one consistent look through a fixed colour palette, font
 * factories and helpers that style single controls. Apply sets the base font on a root control,
 * and ApplyRecursive walks its control tree and styles each control by its type. Buttons get a
 * palette chosen from their caption text. An EnabledChanged handler reapplies that palette
 * whenever a button is enabled or disabled. SeverityColor and SeveritySoftColor map severity
 * labels onto the same palette for display.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    internal static class TmCleanerUiTheme
    {
        /// <summary>
        /// Shared palette. The Style helpers, ApplyRecursive and the severity mappers all read from
        /// these colours, so a change here recolours every styled screen.
        /// </summary>
        internal static readonly Color AppBackground = Color.FromArgb(248, 250, 252);
        internal static readonly Color Surface = Color.White;
        internal static readonly Color SurfaceMuted = Color.FromArgb(241, 245, 249);
        internal static readonly Color SurfaceRaised = Color.FromArgb(252, 253, 254);
        internal static readonly Color Border = Color.FromArgb(203, 213, 225);
        internal static readonly Color BorderSoft = Color.FromArgb(226, 232, 240);
        internal static readonly Color Text = Color.FromArgb(15, 23, 42);
        internal static readonly Color MutedText = Color.FromArgb(71, 85, 105);
        internal static readonly Color SubtleText = Color.FromArgb(100, 116, 139);
        internal static readonly Color Primary = Color.FromArgb(13, 148, 136);
        internal static readonly Color PrimaryHover = Color.FromArgb(15, 118, 110);
        internal static readonly Color PrimarySoft = Color.FromArgb(204, 251, 241);
        internal static readonly Color PrimarySubtle = Color.FromArgb(240, 253, 250);
        internal static readonly Color Danger = Color.FromArgb(190, 18, 60);
        internal static readonly Color DangerSoft = Color.FromArgb(255, 241, 242);
        internal static readonly Color Warning = Color.FromArgb(180, 83, 9);
        internal static readonly Color WarningSoft = Color.FromArgb(255, 251, 235);
        internal static readonly Color Success = Color.FromArgb(4, 120, 87);
        internal static readonly Color SuccessSoft = Color.FromArgb(236, 253, 245);

        /// <summary>
        /// Each font method returns a new Font instance on every call; none is cached or shared
        /// between controls.
        /// </summary>
        internal static Font BaseFont()
        {
            return new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);
        }

        internal static Font BoldFont(float size = 9F)
        {
            return new Font("Microsoft YaHei UI", size, FontStyle.Bold);
        }

        internal static Font CaptionFont()
        {
            return new Font("Microsoft YaHei UI", 8.25F, FontStyle.Regular);
        }

        internal static void Apply(Control root)
        {
            if (root == null)
            {
                return;
            }

            // Only the root gets the font. WinForms children inherit Font unless they set their
            // own, so the recursion assigns fonts only to tab controls and grid headers.
            root.Font = BaseFont();
            ApplyRecursive(root);
        }

        /// <summary>
        /// The sizing lets the button grow to fit its caption but never below 88 by 30 pixels;
        /// ApplyButtonPalette then picks the colours from the caption.
        /// </summary>
        internal static void StyleButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.AutoEllipsis = false;
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.MinimumSize = new Size(88, 30);
            button.Height = Math.Max(button.Height, 30);
            button.Padding = new Padding(10, 2, 10, 2);
            button.Margin = new Padding(0, 0, 7, 7);
            button.UseVisualStyleBackColor = false;
            // Removing the handler before adding it keeps exactly one subscription, so styling the
            // same button again, for example by running Apply twice, does not stack handlers.
            button.EnabledChanged -= ButtonOnEnabledChanged;
            button.EnabledChanged += ButtonOnEnabledChanged;
            ApplyButtonPalette(button);
        }

        /// <summary>
        /// The explicit palette overrides the caption-based one only until Enabled changes. At that
        /// point ButtonOnEnabledChanged reapplies the caption-based choice, so a caption matching
        /// no list returns to the secondary look. A button that is disabled at this point stays
        /// grey, because ApplyPrimaryPalette skips disabled buttons.
        /// </summary>
        internal static void StylePrimaryButton(Button button)
        {
            StyleButton(button);
            ApplyPrimaryPalette(button);
        }

        internal static void StyleQuietDangerButton(Button button)
        {
            StyleButton(button);
            ApplyDangerPalette(button);
        }

        internal static void StyleSuccessButton(Button button)
        {
            StyleButton(button);
            ApplySuccessPalette(button);
        }

        /// <summary>
        /// Runs on every Enabled change of a styled button. Disabling turns the button grey, and
        /// enabling it again restores the palette chosen from its caption.
        /// </summary>
        private static void ButtonOnEnabledChanged(object sender, EventArgs e)
        {
            ApplyButtonPalette(sender as Button);
        }

        private static void ApplyButtonPalette(Button button)
        {
            if (button == null)
            {
                return;
            }

            if (!button.Enabled)
            {
                button.BackColor = Color.FromArgb(229, 231, 235);
                button.ForeColor = Color.FromArgb(156, 163, 175);
                button.FlatAppearance.BorderColor = Border;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 231, 235);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 231, 235);
                button.Cursor = Cursors.Default;
                return;
            }

            button.Cursor = Cursors.Hand;
            // Secondary colours are set first as the base, and then at most one caption match
            // overrides them. Primary is tested before danger, and danger before success, so a
            // caption containing both "Cancel" and "Apply" gets the danger palette.
            ApplySecondaryPalette(button);
            string text = button.Text ?? string.Empty;
            if (IsPrimaryAction(text))
            {
                ApplyPrimaryPalette(button);
            }
            else if (IsDangerAction(text))
            {
                ApplyDangerPalette(button);
            }
            else if (IsSuccessAction(text))
            {
                ApplySuccessPalette(button);
            }
        }

        /// <summary>
        /// The matches are case-insensitive substrings, so a longer caption that contains one of
        /// these phrases, such as "Save settings now", also counts.
        /// </summary>
        private static bool IsPrimaryAction(string text)
        {
            string value = text ?? string.Empty;
            return value.IndexOf("AI审校当前范围", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("AI整库审校", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("规则预筛当前范围", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("规则预筛整库", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("Save settings", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("保存设置", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Substring matching makes the broad words catch many captions: any caption containing
        /// "Clear" or "Cancel" anywhere, for example "Clear filter", is styled as danger.
        /// </summary>
        private static bool IsDangerAction(string text)
        {
            string value = text ?? string.Empty;
            return value.IndexOf("删除", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("拒绝", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("取消", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("清空", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("Reject", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("Cancel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("Clear", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checked last, so a caption that also matches a primary or danger phrase never reaches
        /// this palette.
        /// </summary>
        private static bool IsSuccessAction(string text)
        {
            string value = text ?? string.Empty;
            return value.IndexOf("采用", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("应用", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("保存到TM", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("保存到 TM", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("Apply", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("Accept", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The base look for every enabled button before any caption match is applied.
        /// ApplyButtonPalette calls it only after its disabled branch has returned.
        /// </summary>
        private static void ApplySecondaryPalette(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.BackColor = Surface;
            button.ForeColor = Text;
            button.FlatAppearance.BorderColor = Border;
            button.FlatAppearance.MouseOverBackColor = SurfaceMuted;
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 232, 240);
        }

        /// <summary>
        /// Does nothing for a disabled button, so it never overwrites the grey colours that
        /// ApplyButtonPalette set; the danger and success palettes carry the same guard.
        /// </summary>
        private static void ApplyPrimaryPalette(Button button)
        {
            if (button == null || !button.Enabled)
            {
                return;
            }

            button.BackColor = Primary;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = Primary;
            button.FlatAppearance.MouseOverBackColor = PrimaryHover;
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(17, 94, 89);
        }

        private static void ApplyDangerPalette(Button button)
        {
            if (button == null || !button.Enabled)
            {
                return;
            }

            button.BackColor = DangerSoft;
            button.ForeColor = Danger;
            button.FlatAppearance.BorderColor = Color.FromArgb(253, 164, 175);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 228, 230);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(254, 205, 211);
        }

        private static void ApplySuccessPalette(Button button)
        {
            if (button == null || !button.Enabled)
            {
                return;
            }

            button.BackColor = SuccessSoft;
            button.ForeColor = Success;
            button.FlatAppearance.BorderColor = Color.FromArgb(110, 231, 183);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(209, 250, 229);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(167, 243, 208);
        }

        /// <summary>
        /// The label gets a raised surface and bold 9-point text. Because of DockStyle.Fill, the
        /// parent's layout decides its final size.
        /// </summary>
        internal static Label CreateSectionLabel(string text)
        {
            return new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = text ?? string.Empty,
                Font = BoldFont(9F),
                ForeColor = Text,
                BackColor = SurfaceRaised,
                Padding = new Padding(8, 0, 8, 0),
                Margin = new Padding(0, 7, 0, 4)
            };
        }

        /// <summary>
        /// Without a padding argument the panel gets 8 pixels on every side. Passing Padding.Empty
        /// explicitly keeps zero padding, because only null falls back.
        /// </summary>
        internal static void StylePanel(Control panel, Padding? padding = null)
        {
            if (panel == null)
            {
                return;
            }

            panel.BackColor = Surface;
            panel.ForeColor = Text;
            panel.Padding = padding ?? new Padding(8);
        }

        /// <summary>
        /// Only pages already in TabPages are styled. A page with non-empty Padding keeps it, and
        /// one with no padding gets 8 pixels. Pages added later stay untouched until this runs
        /// again.
        /// </summary>
        internal static void StyleTabControl(TabControl tabControl)
        {
            if (tabControl == null)
            {
                return;
            }

            tabControl.Font = BaseFont();
            tabControl.Appearance = TabAppearance.Normal;
            tabControl.BackColor = AppBackground;
            foreach (TabPage page in tabControl.TabPages)
            {
                page.BackColor = AppBackground;
                page.ForeColor = Text;
                if (page.Padding == Padding.Empty)
                {
                    page.Padding = new Padding(8);
                }
            }
        }

        internal static void StyleListBox(ListBox listBox)
        {
            if (listBox == null)
            {
                return;
            }

            listBox.BorderStyle = BorderStyle.FixedSingle;
            listBox.BackColor = Surface;
            listBox.ForeColor = Text;
        }

        /// <summary>
        /// Trimmed, case-insensitive match: "High" or "高" gives Danger, "Medium" or "中" gives
        /// Warning, and anything else gives Primary. That includes null, empty and "Low". Example:
        /// " high " trims to "high" and returns Danger.
        /// </summary>
        internal static Color SeverityColor(string severity)
        {
            string value = (severity ?? string.Empty).Trim();
            if (string.Equals(value, "High", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "高", StringComparison.OrdinalIgnoreCase))
            {
                return Danger;
            }

            if (string.Equals(value, "Medium", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "中", StringComparison.OrdinalIgnoreCase))
            {
                return Warning;
            }

            return Primary;
        }

        /// <summary>
        /// Uses the same label rules as SeverityColor but returns the soft tint of the matching
        /// colour; an unrecognised label gets PrimarySubtle.
        /// </summary>
        internal static Color SeveritySoftColor(string severity)
        {
            string value = (severity ?? string.Empty).Trim();
            if (string.Equals(value, "High", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "高", StringComparison.OrdinalIgnoreCase))
            {
                return DangerSoft;
            }

            if (string.Equals(value, "Medium", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "中", StringComparison.OrdinalIgnoreCase))
            {
                return WarningSoft;
            }

            return PrimarySubtle;
        }

        /// <summary>
        /// Styles a control by its type and then recurses into its children depth first. The
        /// branches are tested in order and only the first matching type applies, so a control that
        /// derives from several listed types gets the earliest branch's styling.
        /// </summary>
        private static void ApplyRecursive(Control control)
        {
            if (control == null)
            {
                return;
            }

            // The segment editor gets surface colours and returns before its children are visited,
            // so its inner controls keep whatever colours they set themselves.
            if (control is TmCleanerSegmentEditorControl)
            {
                control.BackColor = Surface;
                control.ForeColor = Text;
                return;
            }

            if (control is Form || control is UserControl || control is Panel || control is SplitterPanel)
            {
                control.BackColor = AppBackground;
                control.ForeColor = Text;
            }
            else if (control is TableLayoutPanel || control is FlowLayoutPanel)
            {
                control.BackColor = AppBackground;
                control.ForeColor = Text;
            }
            else if (control is TabPage)
            {
                control.BackColor = AppBackground;
                control.ForeColor = Text;
                control.Padding = new Padding(8);
            }
            else if (control is TabControl)
            {
                // The tab control's pages are still visited by the child loop below, since they
                // are its children.
                StyleTabControl((TabControl)control);
            }
            else if (control is GroupBox)
            {
                control.BackColor = Surface;
                control.ForeColor = Text;
            }
            else if (control is Label)
            {
                control.ForeColor = MutedText;
            }
            else if (control is Button)
            {
                StyleButton((Button)control);
            }
            else if (control is TextBox)
            {
                var textBox = (TextBox)control;
                textBox.BorderStyle = BorderStyle.FixedSingle;
                // ReadOnly is checked only at styling time; a box switched to read-only later
                // keeps its old background until it is styled again.
                textBox.BackColor = textBox.ReadOnly ? SurfaceMuted : Surface;
                textBox.ForeColor = Text;
            }
            else if (control is RichTextBox)
            {
                var richTextBox = (RichTextBox)control;
                richTextBox.BorderStyle = BorderStyle.FixedSingle;
                richTextBox.BackColor = richTextBox.ReadOnly ? SurfaceMuted : Surface;
                richTextBox.ForeColor = Text;
            }
            else if (control is ListBox)
            {
                StyleListBox((ListBox)control);
            }
            else if (control is ListView)
            {
                var listView = (ListView)control;
                listView.BorderStyle = BorderStyle.FixedSingle;
                listView.BackColor = Surface;
                listView.ForeColor = Text;
                listView.GridLines = false;
            }
            else if (control is ComboBox || control is NumericUpDown)
            {
                control.BackColor = Surface;
                control.ForeColor = Text;
            }
            else if (control is CheckBox)
            {
                control.BackColor = AppBackground;
                control.ForeColor = Text;
            }
            else if (control is DataGridView)
            {
                StyleGrid((DataGridView)control);
            }

            // Reached for every control except the segment editor, so controls nested inside any
            // container, grid or group box are styled as well.
            foreach (Control child in control.Controls)
            {
                ApplyRecursive(child);
            }
        }

        /// <summary>
        /// EnableHeadersVisualStyles must be false, or the column header colours set below are
        /// ignored under visual styles. The Math.Max calls keep any taller header or row height
        /// already set and only raise smaller ones to 28 pixels.
        /// </summary>
        private static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = Surface;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.GridColor = BorderSoft;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = SurfaceMuted;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
            grid.ColumnHeadersDefaultCellStyle.Font = BoldFont(9F);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 3, 4, 3);
            grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight, 28);
            grid.DefaultCellStyle.BackColor = Surface;
            grid.DefaultCellStyle.ForeColor = Text;
            grid.DefaultCellStyle.SelectionBackColor = PrimarySoft;
            grid.DefaultCellStyle.SelectionForeColor = Text;
            grid.DefaultCellStyle.Padding = new Padding(4, 2, 4, 2);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, 28);
        }
    }
}
