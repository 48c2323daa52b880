// Stand-in for the Trados Studio host: the main window of the start program (ribbon strip, editor, Translation Memories
// view, messages). Written from the add-in's callers (its [Action]/[ActionLayout]/[Shortcut] declarations and the
// controllers it reads), not from Studio's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.StandIn;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;

namespace TradosStudio.Host
{
    internal sealed class MainForm : Form
    {
        private readonly AddInLoader _addIn;
        private readonly OpenedDocument _opened;
        private readonly Options _options;
        private readonly TranslationMemoriesViewController _tmView;
        private readonly DataGridView _editorGrid = CreateGrid();
        private readonly DataGridView _tmGrid = CreateGrid();
        private readonly Label _tmPageLabel = new Label { AutoSize = true, Padding = new Padding(6, 6, 6, 0) };
        private readonly TextBox _messages = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private List<ISegmentPair> _pairs = new List<ISegmentPair>();
        private bool _syncing;

        public MainForm(AddInLoader addIn, SdlTradosStudioApplication studio, OpenedDocument opened, Options options)
        {
            _addIn = addIn;
            _opened = opened;
            _options = options;
            _tmView = studio.GetController<TranslationMemoriesViewController>();

            Text = "Trados Studio (stand-in)" + (opened != null ? " - " + opened.Path : string.Empty);
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            Load += (s, e) => split.SplitterDistance = split.Height / 2;
            split.Panel1.Controls.Add(_editorGrid);
            split.Panel1.Controls.Add(new Label { Text = "Editor", Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold), Height = 20 });

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var tmPage = new TabPage("Translation Memories");
            var pager = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
            var prev = new Button { Text = "<", Width = 30 };
            var next = new Button { Text = ">", Width = 30 };
            prev.Click += (s, e) => MoveTmPage(-1);
            next.Click += (s, e) => MoveTmPage(1);
            pager.Controls.AddRange(new Control[] { prev, next, _tmPageLabel });
            tmPage.Controls.Add(_tmGrid);
            tmPage.Controls.Add(pager);
            var messagesPage = new TabPage("Messages");
            messagesPage.Controls.Add(_messages);
            tabs.TabPages.Add(tmPage);
            tabs.TabPages.Add(messagesPage);
            split.Panel2.Controls.Add(tabs);

            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);

            Controls.Add(split);
            Controls.Add(BuildRibbon());
            Controls.Add(statusStrip);

            _editorGrid.Columns.Add("No", "#");
            _editorGrid.Columns.Add("Source", "Source");
            _editorGrid.Columns.Add("Target", "Target");
            _editorGrid.Columns.Add("Status", "Status");
            _editorGrid.Columns[0].Width = 40;
            _editorGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _editorGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _editorGrid.Columns[3].Width = 130;
            _editorGrid.ContextMenuStrip = BuildEditorContextMenu();
            _editorGrid.SelectionChanged += (s, e) => OnEditorRowSelected();
            _editorGrid.CellMouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    _editorGrid.CurrentCell = _editorGrid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
                }
            };

            _tmGrid.Columns.Add("Id", "TU id");
            _tmGrid.Columns.Add("Source", "Source");
            _tmGrid.Columns.Add("Target", "Target");
            _tmGrid.Columns[0].Width = 60;
            _tmGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _tmGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _tmGrid.MultiSelect = true;
            _tmGrid.SelectionChanged += (s, e) => OnTmRowsSelected();
            _tmView.Changed += (s, e) => RunOnUi(FillTmGrid);

            if (_opened != null)
            {
                _opened.Document.SegmentPairUpdated += (s, pair) => RunOnUi(() => RefreshEditorRow(pair));
                _opened.Document.ActiveSegmentChanged += (s, e) => RunOnUi(SelectActiveEditorRow);
            }

            FillEditorGrid();
            FillTmGrid();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_options.Action != null)
            {
                BeginInvoke(new Action(RunCommandLineAction));
            }

            if (_options.ExitAfterSeconds > 0)
            {
                StartTimer(_options.ExitAfterSeconds * 1000, ExitNow);
            }
            else if (_options.Screenshot != null)
            {
                StartTimer(3000, () => Screenshots.Save(_options.Screenshot, this));
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var action = _addIn.FindShortcut(keyData);
            if (action != null)
            {
                RunAction(action);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            SaveDocument();
            base.OnFormClosing(e);
        }

        private void RunCommandLineAction()
        {
            var action = _addIn.FindAction(_options.Action);
            if (action == null)
            {
                AddMessage("[host] no action with id " + _options.Action);
                return;
            }

            if (_opened != null && _pairs.Count > 0)
            {
                int index = Math.Min(Math.Max(_options.Segment, 1), _pairs.Count) - 1;
                _opened.Document.SetActiveSegmentPair(_pairs[index]);
            }

            RunAction(action);
            SaveWhenActionDone();
        }

        /// <summary>The editor actions go on after Run returns, while the model answers: saves once the add-in's loading dialog has closed.</summary>
        private void SaveWhenActionDone()
        {
            if (Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "LoadingDialog"))
            {
                StartTimer(200, SaveWhenActionDone);
            }
            else
            {
                SaveDocument();
            }
        }

        private void RunAction(AddInAction action)
        {
            AddMessage("[host] action: " + action.Id);
            try
            {
                action.Run();
            }
            catch (Exception ex)
            {
                AddMessage("[host] action " + action.Id + " failed: " + (ex.InnerException ?? ex).Message);
            }
        }

        private void SaveDocument()
        {
            if (_opened == null || !_opened.Document.IsDirty)
            {
                return;
            }

            try
            {
                _opened.Save();
                _opened.Document.IsDirty = false;
                AddMessage("[host] document saved: " + _opened.Path);
            }
            catch (Exception ex)
            {
                AddMessage("[host] saving failed: " + ex.Message);
            }
        }

        private void ExitNow()
        {
            if (_options.Screenshot != null)
            {
                Screenshots.Save(_options.Screenshot, this);
            }

            SaveDocument();
            Program.Log("[host] exit after " + _options.ExitAfterSeconds + " s");
            if (Application.OpenForms.Count > 1)
            {
                // A modal window of the add-in is still open: end the process instead of waiting for it.
                Environment.Exit(0);
            }

            Close();
        }

        private ToolStrip BuildRibbon()
        {
            var ribbon = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4), ImageScalingSize = new Size(24, 24) };
            foreach (var group in _addIn.RibbonGroups)
            {
                ribbon.Items.Add(new ToolStripLabel(group.Name) { Font = new Font(Font, FontStyle.Bold) });
                foreach (var action in group.Actions.OrderBy(a => a.ZIndex))
                {
                    var current = action;
                    var button = new ToolStripButton(action.Caption) { ToolTipText = action.Description, Name = action.Id };
                    button.Click += (s, e) => RunAction(current);
                    ribbon.Items.Add(button);
                }

                ribbon.Items.Add(new ToolStripSeparator());
            }

            var verify = new ToolStripButton("Verify") { ToolTipText = "Run the verifiers over the open document" };
            verify.Click += (s, e) => VerifyDocument();
            var save = new ToolStripButton("Save") { ToolTipText = "Save the open document" };
            save.Click += (s, e) =>
            {
                if (_opened != null)
                {
                    _opened.Document.IsDirty = true;
                }

                SaveDocument();
            };
            ribbon.Items.Add(new ToolStripLabel("Review") { Font = new Font(Font, FontStyle.Bold) });
            ribbon.Items.Add(verify);
            ribbon.Items.Add(save);
            return ribbon;
        }

        private ContextMenuStrip BuildEditorContextMenu()
        {
            var menu = new ContextMenuStrip();
            foreach (var action in _addIn.EditorContextMenuActions.OrderBy(a => a.ZIndex))
            {
                var current = action;
                var item = new ToolStripMenuItem(action.Caption) { ToolTipText = action.Description, Name = action.Id };
                if (action.Shortcut != Keys.None)
                {
                    item.ShortcutKeyDisplayString = new KeysConverter().ConvertToString(action.Shortcut);
                }

                item.Click += (s, e) => RunAction(current);
                menu.Items.Add(item);
            }

            return menu;
        }

        private void VerifyDocument()
        {
            if (_opened == null)
            {
                AddMessage("[host] no document open");
                return;
            }

            foreach (var line in HostRuntime.VerifyLines(_addIn, _opened.Model))
            {
                AddMessage(line);
            }
        }

        private void FillEditorGrid()
        {
            _syncing = true;
            try
            {
                _editorGrid.Rows.Clear();
                _pairs = _opened?.Document.SegmentPairs.ToList() ?? new List<ISegmentPair>();
                for (int i = 0; i < _pairs.Count; i++)
                {
                    _editorGrid.Rows.Add(BuildEditorRow(i));
                }
            }
            finally
            {
                _syncing = false;
            }

            SelectActiveEditorRow();
        }

        private object[] BuildEditorRow(int index)
        {
            var pair = _pairs[index];
            return new object[]
            {
                (index + 1).ToString(),
                Render(pair.Source),
                Render(pair.Target),
                pair.Properties == null ? string.Empty : pair.Properties.ConfirmationLevel + (pair.Properties.IsLocked ? " (locked)" : string.Empty)
            };
        }

        /// <summary>Segment text as the editor shows it: tags as &lt;id&gt;…&lt;/id&gt; / &lt;id/&gt;, tracked changes as [+inserted+] / [-deleted-].</summary>
        private static string Render(IAbstractMarkupDataContainer container)
        {
            // Tags and tracked changes become plain text markers here, whereas Studio's own editor
            // draws tags as tag symbols and shows tracked changes through formatting rather than
            // with these brackets.
            var text = new System.Text.StringBuilder();
            if (container == null)
            {
                return string.Empty;
            }

            foreach (var item in container)
            {
                if (item is IText plain)
                {
                    text.Append(plain.Properties?.Text);
                }
                else if (item is ITagPair tagPair)
                {
                    string id = tagPair.StartTagProperties?.TagId?.Id;
                    text.Append("<" + id + ">").Append(Render(tagPair)).Append("</" + id + ">");
                }
                else if (item is IPlaceholderTag placeholder)
                {
                    text.Append("<" + placeholder.TagProperties?.TagId?.Id + "/>");
                }
                else if (item is IRevisionMarker revision)
                {
                    var type = revision.Properties?.RevisionType;
                    string open = type == RevisionType.Insert ? "[+" : type == RevisionType.Delete ? "[-" : string.Empty;
                    string close = type == RevisionType.Insert ? "+]" : type == RevisionType.Delete ? "-]" : string.Empty;
                    text.Append(open).Append(Render(revision)).Append(close);
                }
                else if (item is IAbstractMarkupDataContainer other)
                {
                    text.Append(Render(other));
                }
            }

            return text.ToString();
        }

        private void RefreshEditorRow(ISegmentPair pair)
        {
            int index = _pairs.IndexOf(pair);
            if (index >= 0)
            {
                _editorGrid.Rows[index].SetValues(BuildEditorRow(index));
            }

            UpdateStatus();
        }

        private void SelectActiveEditorRow()
        {
            int index = _opened == null ? -1 : _pairs.IndexOf(_opened.Document.ActiveSegmentPair);
            if (index < 0 || index >= _editorGrid.Rows.Count)
            {
                UpdateStatus();
                return;
            }

            _syncing = true;
            try
            {
                _editorGrid.CurrentCell = _editorGrid.Rows[index].Cells[0];
            }
            finally
            {
                _syncing = false;
            }

            UpdateStatus();
        }

        private void OnEditorRowSelected()
        {
            if (_syncing || _opened == null || _editorGrid.CurrentRow == null)
            {
                return;
            }

            int index = _editorGrid.CurrentRow.Index;
            if (index >= 0 && index < _pairs.Count && !ReferenceEquals(_opened.Document.ActiveSegmentPair, _pairs[index]))
            {
                _opened.Document.SetActiveSegmentPair(_pairs[index]);
            }
        }

        private void UpdateStatus()
        {
            var active = _opened?.Document.ActiveSegmentPair;
            _status.Text = active == null
                ? "No active segment"
                : "Active segment " + (_pairs.IndexOf(active) + 1) + " of " + _pairs.Count + " (id " + active.Properties?.Id + ")";
        }

        private void FillTmGrid()
        {
            var session = _tmView.ActiveSession;
            _syncing = true;
            try
            {
                _tmGrid.Rows.Clear();
                if (session == null)
                {
                    _tmPageLabel.Text = "No translation memory open (--tm file.sdltm)";
                    return;
                }

                _tmPageLabel.Text = session.TmLanguageDirectionManagementObject.TranslationMemory?.FilePath
                                    + "   page " + session.CurrentPage + " of " + session.PageCount;
                foreach (var unit in session.GetActivePageTranslationUnits())
                {
                    _tmGrid.Rows.Add(unit.ResourceId?.Id.ToString(), unit.SourceSegment?.ToString(), unit.TargetSegment?.ToString());
                }

                _tmGrid.ClearSelection();
                var selected = session.SelectedRowIndexes.ToList();
                if (session.ActiveRowIndex >= 0 && session.ActiveRowIndex < _tmGrid.Rows.Count)
                {
                    _tmGrid.CurrentCell = _tmGrid.Rows[session.ActiveRowIndex].Cells[0];
                    if (selected.Count == 0)
                    {
                        _tmGrid.ClearSelection();
                    }
                }

                foreach (int row in selected.Where(r => r < _tmGrid.Rows.Count))
                {
                    _tmGrid.Rows[row].Selected = true;
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        private void OnTmRowsSelected()
        {
            var session = _tmView.ActiveSession;
            if (_syncing || session == null || _tmGrid.CurrentRow == null)
            {
                return;
            }

            var rows = _tmGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToList();
            _syncing = true;
            try
            {
                session.SetSelection(rows, _tmGrid.CurrentRow.Index);
            }
            finally
            {
                _syncing = false;
            }
        }

        private void MoveTmPage(int delta)
        {
            var session = _tmView.ActiveSession;
            if (session != null && session.CurrentPage + delta >= 1 && session.CurrentPage + delta <= session.PageCount)
            {
                session.GoToPage(session.CurrentPage + delta);
            }
        }

        private void AddMessage(string line)
        {
            Program.Log(line);
            RunOnUi(() => _messages.AppendText(line + Environment.NewLine));
        }

        private void RunOnUi(Action action)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private void StartTimer(int milliseconds, Action action)
        {
            var timer = new Timer { Interval = Math.Max(1, milliseconds) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                action();
            };
            timer.Start();
        }

        private static DataGridView CreateGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = SystemColors.Window
            };
        }
    }

    /// <summary>Pictures of the screen for headless tries (--screenshot).</summary>
    internal static class Screenshots
    {
        public static void Save(string path, Form fallback)
        {
            try
            {
                var bounds = Screen.PrimaryScreen.Bounds;
                using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }

                    bitmap.Save(path, ImageFormat.Png);
                }
            }
            catch (Exception)
            {
                using (var bitmap = new Bitmap(fallback.Width, fallback.Height))
                {
                    fallback.DrawToBitmap(bitmap, new Rectangle(Point.Empty, fallback.Size));
                    bitmap.Save(path, ImageFormat.Png);
                }
            }

            Program.Log("[host] screenshot saved: " + path);
        }
    }
}
