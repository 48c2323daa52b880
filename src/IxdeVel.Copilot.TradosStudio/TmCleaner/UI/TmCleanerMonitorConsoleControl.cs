/*
 * Keeps a bounded in-memory history of log messages, writes each line to a daily file, and shows
 * the most recent lines in a read-only text box. AppendLog moves calls from other threads onto the
 * UI thread, then stamps, translates and queues each message. A 250 ms timer appends the queue to
 * the text box in batches. A dirty flag, set when trimming drops lines or while the control is
 * hidden, makes the next update rebuild the whole text from the retained entries instead of
 * appending. When auto-scroll is off, the scroll position and selection are captured before each
 * update and restored afterwards through Win32 edit-control messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed class TmCleanerMonitorConsoleControl : UserControl, ITmCleanerMonitorSink
    {
        /// <summary>
        /// Default cap on retained entries; AppendLog enforces Math.Max(100, MaxEntries), so any
        /// setting below 100 behaves as 100.
        /// </summary>
        private const int DefaultMaxEntries = 1000;
        /// <summary>
        /// Caps both the lines a rebuild puts in the text box and the length of the pending queue,
        /// keeping the text box far smaller than the full history.
        /// </summary>
        private const int DisplayMaxEntries = 450;
        /// <summary>
        /// Edit-control message ids sent through SendMessage, one to read and one to change the
        /// text box's vertical scroll position in lines.
        /// </summary>
        private const int EM_GETFIRSTVISIBLELINE = 0x00CE;
        private const int EM_LINESCROLL = 0x00B6;
        /// <summary>
        /// Static, so appends to the shared daily file are serialized across every instance in the
        /// process, not just within one control.
        /// </summary>
        private static readonly object FileLogSyncRoot = new object();

        private readonly Timer _flushTimer;
        private readonly TextBox _logTextBox;
        private readonly CheckBox _autoScrollCheckBox;
        private readonly Button _clearButton;
        private readonly Button _copyButton;
        private readonly Button _exportButton;
        private readonly Label _titleLabel;
        private readonly ContextMenuStrip _contextMenu;

        /// <summary>
        /// Guards the two lists below; RebuildTextBoxUnsafe expects its caller to hold it.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Full retained history, trimmed from the front; copy-all, export and rebuilds read from
        /// it.
        /// </summary>
        private readonly List<string> _entries = new List<string>();
        /// <summary>
        /// Lines added since the last flush, waiting to be appended to the text box without a full
        /// rebuild.
        /// </summary>
        private readonly List<string> _pendingUiLines = new List<string>();
        private string _cultureName = "en-US";
        /// <summary>
        /// When true, the next flush replaces the whole text box content rather than appending the
        /// pending lines.
        /// </summary>
        private bool _renderDirty;

        public TmCleanerMonitorConsoleControl()
        {
            Dock = DockStyle.Fill;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false
            };

            _titleLabel = new Label
            {
                Text = "日志监控台",
                AutoSize = true,
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                Margin = new Padding(0, 7, 10, 0)
            };

            _clearButton = new Button { Text = "清空", AutoSize = true };
            _copyButton = new Button { Text = "复制", AutoSize = true };
            _exportButton = new Button { Text = "导出", AutoSize = true };
            _autoScrollCheckBox = new CheckBox
            {
                Text = "自动滚动",
                AutoSize = true,
                Checked = true,
                Margin = new Padding(10, 6, 0, 0)
            };

            _clearButton.Click += delegate { ClearLogs(); };
            _copyButton.Click += delegate { CopyLogs(); };
            _exportButton.Click += delegate { ExportLogs(); };
            _autoScrollCheckBox.CheckedChanged += delegate
            {
                // Turning auto-scroll back on rebuilds the text and jumps to the end; the pending
                // queue is cleared because the rebuild already includes those lines.
                if (_autoScrollCheckBox.Checked)
                {
                    lock (_syncRoot)
                    {
                        RebuildTextBoxUnsafe();
                        _pendingUiLines.Clear();
                        _renderDirty = false;
                    }
                }
            };

            // Batches UI work so a burst of AppendLog calls costs one text box update per tick
            // instead of one per message.
            _flushTimer = new Timer { Interval = 250 };
            _flushTimer.Tick += delegate { FlushPendingLogs(); };

            actions.Controls.Add(_titleLabel);
            actions.Controls.Add(_clearButton);
            actions.Controls.Add(_copyButton);
            actions.Controls.Add(_exportButton);
            actions.Controls.Add(_autoScrollCheckBox);

            _logTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                WordWrap = false,
                ShortcutsEnabled = true,
                HideSelection = false
            };
            _logTextBox.KeyDown += LogTextBoxOnKeyDown;

            _contextMenu = new ContextMenuStrip();
            _contextMenu.Items.Add("复制选中内容", null, delegate { CopySelectedText(); });
            _contextMenu.Items.Add("复制全部日志", null, delegate { CopyAllLogs(); });
            _contextMenu.Items.Add("全选", null, delegate { _logTextBox.SelectAll(); });
            _logTextBox.ContextMenuStrip = _contextMenu;

            layout.Controls.Add(actions, 0, 0);
            layout.Controls.Add(_logTextBox, 0, 1);
            Controls.Add(layout);

            TmCleanerUiTheme.Apply(this);
            // The constructor sets Chinese captions first; this call replaces them with English
            // until a caller picks another culture.
            ApplyUiLanguage("en-US");
        }

        public int MaxEntries { get; set; } = DefaultMaxEntries;

        /// <summary>
        /// When set, replaces the built-in localizer for message text; if it throws,
        /// TranslateLogMessage falls back to the raw message.
        /// </summary>
        public Func<string, string> LogTextTranslator { get; set; }

        public void ApplyUiLanguage(string cultureName)
        {
            // Null or blank becomes en-US; T then picks Chinese only for zh-CN (case-insensitive),
            // so every other culture shows English.
            _cultureName = string.IsNullOrWhiteSpace(cultureName) ? "en-US" : cultureName;
            _titleLabel.Text = T("日志监控台", "Monitor Console");
            _clearButton.Text = T("清空", "Clear");
            _copyButton.Text = T("复制", "Copy");
            _exportButton.Text = T("导出", "Export");
            _autoScrollCheckBox.Text = T("自动滚动", "Auto Scroll");
            if (_contextMenu != null && _contextMenu.Items.Count >= 3)
            {
                _contextMenu.Items[0].Text = T("复制选中内容", "Copy Selection");
                _contextMenu.Items[1].Text = T("复制全部日志", "Copy All Logs");
                _contextMenu.Items[2].Text = T("全选", "Select All");
            }
        }

        public void AppendLog(string message)
        {
            if (IsDisposed)
            {
                return;
            }

            // Calls from a worker thread are re-posted to the UI thread; if the handle does not
            // exist yet, the message is dropped, including its file write.
            if (InvokeRequired)
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(delegate { AppendLog(message); }));
                }

                return;
            }

            var translated = TranslateLogMessage(message);
            // Local time with milliseconds, then two spaces, then the translated text.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + translated;
            // Written to the file before any trimming, so the file keeps lines that later fall out
            // of the in-memory history.
            AppendPersistentLog(line);
            lock (_syncRoot)
            {
                _entries.Add(line);
                // With MaxEntries 1000, the 1001st line removes the oldest one; the text box may
                // still show that line, so the flag forces a rebuild.
                if (_entries.Count > Math.Max(100, MaxEntries))
                {
                    var removeCount = _entries.Count - Math.Max(100, MaxEntries);
                    _entries.RemoveRange(0, removeCount);
                    _renderDirty = true;
                }

                _pendingUiLines.Add(line);
                // More than 450 queued lines means a whole display's worth arrived since the last
                // flush, so the older ones are dropped and a rebuild from _entries takes over.
                if (_pendingUiLines.Count > DisplayMaxEntries)
                {
                    _pendingUiLines.RemoveRange(0, _pendingUiLines.Count - DisplayMaxEntries);
                    _renderDirty = true;
                }
            }

            // While hidden, the timer is not started; OnVisibleChanged rebuilds the text when the
            // control is shown again.
            if (!Visible)
            {
                _renderDirty = true;
                return;
            }

            if (!_flushTimer.Enabled)
            {
                _flushTimer.Start();
            }
        }

        /// <summary>
        /// Clears memory and the text box only; lines already in the daily file remain.
        /// </summary>
        public void ClearLogs()
        {
            if (IsDisposed)
            {
                return;
            }

            lock (_syncRoot)
            {
                _entries.Clear();
                _pendingUiLines.Clear();
                _renderDirty = false;
            }

            _logTextBox.Clear();
        }

        /// <summary>
        /// A selection with non-whitespace text is copied as is; otherwise the whole retained
        /// history is copied.
        /// </summary>
        private void CopyLogs()
        {
            if (!string.IsNullOrWhiteSpace(_logTextBox.SelectedText))
            {
                CopySelectedText();
                return;
            }

            CopyAllLogs();
        }

        private void CopySelectedText()
        {
            // Any exception from reading the selection or setting the clipboard is swallowed, so
            // copying never shows an error.
            try
            {
                var selectedText = _logTextBox.SelectedText;
                if (!string.IsNullOrWhiteSpace(selectedText))
                {
                    Clipboard.SetText(selectedText);
                }
            }
            catch
            {
            }
        }

        private void CopyAllLogs()
        {
            try
            {
                string[] lines;
                lock (_syncRoot)
                {
                    lines = _entries.ToArray();
                }

                // Uses the retained entries, falling back to the text box content only when there
                // are none.
                var text = lines.Length > 0
                    ? string.Join(Environment.NewLine, lines)
                    : _logTextBox.Text ?? string.Empty;
                if (!string.IsNullOrEmpty(text))
                {
                    Clipboard.SetText(text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static and independent of UI state; the file name carries the current local date, so a
        /// new file starts each day, and any I/O failure is ignored.
        /// </summary>
        private static void AppendPersistentLog(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            try
            {
                var logDirectory = TmCleanerStoragePaths.GetPath("Logs");
                Directory.CreateDirectory(logDirectory);

                var logPath = Path.Combine(
                    logDirectory,
                    "tmcleaner-monitor-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

                lock (FileLogSyncRoot)
                {
                    // UTF-8 without a byte-order mark, so appending to an existing file adds no
                    // marker bytes mid-file.
                    File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exports the full retained history, up to MaxEntries lines, not just the lines shown; a
        /// write failure is reported in a message box.
        /// </summary>
        private void ExportLogs()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = T("导出日志监控台", "Export Monitor Console");
                dialog.Filter = "Text (*.txt)|*.txt|All files (*.*)|*.*";
                dialog.FileName = "tmcleaner-monitor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    string[] lines;
                    lock (_syncRoot)
                    {
                        lines = _entries.ToArray();
                    }
                    File.WriteAllText(dialog.FileName, string.Join(Environment.NewLine, lines), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, T("导出失败：", "Export failed: ") + ex.Message, T("日志监控台", "Monitor Console"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Null becomes an empty string; a custom translator wins, otherwise a localizer for the
        /// current culture rewrites known fragments.
        /// </summary>
        private string TranslateLogMessage(string message)
        {
            var source = message ?? string.Empty;
            try
            {
                if (LogTextTranslator != null)
                {
                    return LogTextTranslator(source);
                }

                return new TmCleanerLocalizer(_cultureName).TranslateKnownFragments(source);
            }
            catch
            {
                return source;
            }
        }

        private string T(string zh, string en)
        {
            return string.Equals(_cultureName, "zh-CN", StringComparison.OrdinalIgnoreCase) ? zh : en;
        }

        /// <summary>
        /// Caller must hold _syncRoot. With 1000 entries it skips 550 and shows the last 450; the
        /// trailing newline lets later AppendText calls start on a fresh line.
        /// </summary>
        private void RebuildTextBoxUnsafe()
        {
            var lineCount = Math.Min(DisplayMaxEntries, _entries.Count);
            var lines = _entries.Skip(_entries.Count - lineCount).ToArray();
            _logTextBox.Text = string.Join(Environment.NewLine, lines);
            if (_logTextBox.TextLength > 0)
            {
                _logTextBox.AppendText(Environment.NewLine);
            }

            if (_autoScrollCheckBox.Checked)
            {
                _logTextBox.SelectionStart = _logTextBox.TextLength;
                _logTextBox.ScrollToCaret();
            }
        }

        private void FlushPendingLogs()
        {
            if (IsDisposed)
            {
                return;
            }

            // Hiding stops the timer and marks the view stale so nothing is rendered while hidden.
            if (!Visible)
            {
                _flushTimer.Stop();
                _renderDirty = true;
                return;
            }

            string[] lines;
            // Scroll position and selection are captured before the text changes; -1 means
            // auto-scroll is on and no restore should happen.
            var firstVisibleLine = _autoScrollCheckBox.Checked ? -1 : GetFirstVisibleLine();
            var selectionStart = _logTextBox.SelectionStart;
            var selectionLength = _logTextBox.SelectionLength;

            lock (_syncRoot)
            {
                // A stale view is rebuilt in full; the pending lines are already part of _entries,
                // so the queue is discarded and the timer stops until the next append.
                if (_renderDirty)
                {
                    RebuildTextBoxUnsafe();
                    _pendingUiLines.Clear();
                    _renderDirty = false;
                    _flushTimer.Stop();
                    RestoreLogViewport(firstVisibleLine, selectionStart, selectionLength);
                    return;
                }

                if (_pendingUiLines.Count == 0)
                {
                    _flushTimer.Stop();
                    return;
                }

                lines = _pendingUiLines.ToArray();
                _pendingUiLines.Clear();
            }

            foreach (var line in lines)
            {
                _logTextBox.AppendText(line + Environment.NewLine);
            }

            // Lines counts the empty line after the trailing newline; past 550 the box is rebuilt
            // back to 450, so it swings between about 450 and 550 lines.
            if (_logTextBox.Lines.Length > DisplayMaxEntries + 100)
            {
                lock (_syncRoot)
                {
                    RebuildTextBoxUnsafe();
                }

                RestoreLogViewport(firstVisibleLine, selectionStart, selectionLength);
                return;
            }

            if (_autoScrollCheckBox.Checked)
            {
                _logTextBox.SelectionStart = _logTextBox.TextLength;
                _logTextBox.ScrollToCaret();
            }
            else
            {
                RestoreLogViewport(firstVisibleLine, selectionStart, selectionLength);
            }
        }

        private int GetFirstVisibleLine()
        {
            if (!_logTextBox.IsHandleCreated)
            {
                return -1;
            }

            // Returns the zero-based index of the topmost visible line, or -1 before the handle
            // exists.
            return SendMessage(_logTextBox.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero).ToInt32();
        }

        /// <summary>
        /// Scrolls back to a saved line index and reapplies the selection, clamped to the new text
        /// length.
        /// </summary>
        private void RestoreLogViewport(int firstVisibleLine, int selectionStart, int selectionLength)
        {
            if (_autoScrollCheckBox.Checked || firstVisibleLine < 0 || !_logTextBox.IsHandleCreated)
            {
                return;
            }

            var currentFirstVisibleLine = GetFirstVisibleLine();
            var lineScrollDelta = firstVisibleLine - currentFirstVisibleLine;
            if (lineScrollDelta != 0)
            {
                SendMessage(_logTextBox.Handle, EM_LINESCROLL, IntPtr.Zero, new IntPtr(lineScrollDelta));
            }

            if (_logTextBox.TextLength > 0)
            {
                // Clamping keeps start and length within the text, which may have shrunk after a
                // rebuild.
                _logTextBox.SelectionStart = Math.Max(0, Math.Min(selectionStart, _logTextBox.TextLength));
                _logTextBox.SelectionLength = Math.Max(0, Math.Min(selectionLength, _logTextBox.TextLength - _logTextBox.SelectionStart));
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Showing the control always rebuilds from _entries, covering any lines that arrived
            // while it was hidden.
            if (Visible && !IsDisposed)
            {
                lock (_syncRoot)
                {
                    RebuildTextBoxUnsafe();
                    _pendingUiLines.Clear();
                    _renderDirty = false;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping the timer before disposal prevents a tick from touching disposed
                // controls.
                _flushTimer.Stop();
                _flushTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        private void LogTextBoxOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // Ctrl+C goes through CopyLogs, so with no selection it copies the whole history;
            // SuppressKeyPress keeps the text box from also running its own copy.
            if (e.Control && e.KeyCode == Keys.C)
            {
                CopyLogs();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.A)
            {
                _logTextBox.SelectAll();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
