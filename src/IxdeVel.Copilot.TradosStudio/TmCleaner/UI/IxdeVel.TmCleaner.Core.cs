/*
 * Defers building the TM Cleaner view-part UI and its LLM audit service until first use. The
 * controller hands the view a placeholder that holds a factory; clicking the placeholder's button
 * disables it and runs the factory, queued through the message loop when a window handle exists,
 * then swaps in the built control. If the factory throws or returns null, a red message label
 * takes its place instead. A separate wrapper creates the real audit service on the first audit or
 * connection test and reuses that one instance afterwards.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Sdl.Core.Globalization;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using Action = System.Action;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed class TmCleanerTmViewPartController : AbstractViewPartController
    {
        private IUIControl _contentControl;

        protected override void Initialize()
        {
            // The factory runs only after the user clicks Open, and it calls Initialize on the new
            // control before returning it, so the control is already initialized when it is
            // docked.
            _contentControl = new TmCleanerLazyLoadControl(
                "TM Cleaner is ready. Open it when you need to review or save TM changes.",
                "Open TM Cleaner",
                () =>
                {
                    var control = new TmCleanerTmViewPartControl();
                    control.Initialize();
                    return control;
                });
        }

        protected override IUIControl GetContentControl()
        {
            // If this runs before Initialize has set the field, a fallback label is created and
            // cached, so every later call returns that same label.
            if (_contentControl == null)
            {
                _contentControl = new TmCleanerStartupFallbackControl("TM Cleaner is not initialized.");
            }

            return _contentControl;
        }
    }

    internal sealed class TmCleanerStartupFallbackControl : UserControl, IUIControl
    {
        public TmCleanerStartupFallbackControl(string message)
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(8);

            // A null, empty or whitespace message is replaced by a default text, so the label is
            // never blank.
            var label = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = string.IsNullOrWhiteSpace(message)
                    ? "TM Cleaner unavailable."
                    : message,
                ForeColor = Color.DarkRed
            };

            Controls.Add(label);
        }
    }

    /// <summary>
    /// Forwards both calls to an inner service that the factory builds on first use.
    /// </summary>
    internal sealed class TmCleanerLazyLlmAuditService : ITmCleanerLlmAuditService
    {
        private readonly Func<ITmCleanerLlmAuditService> _factory;
        private ITmCleanerLlmAuditService _inner;
        private readonly object _syncRoot = new object();

        public TmCleanerLazyLlmAuditService(Func<ITmCleanerLlmAuditService> factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public Task<TmCleanerFinding> AuditAsync(TmCleanerAuditItem item, TmCleanerApiConfig config, string tmPath, CancellationToken cancellationToken, Action<string> monitorLog = null)
        {
            return EnsureInner().AuditAsync(item, config, tmPath, cancellationToken, monitorLog);
        }

        public Task<string> TestConnectionAsync(TmCleanerApiConfig config, CancellationToken cancellationToken, Action<string> monitorLog = null)
        {
            return EnsureInner().TestConnectionAsync(config, cancellationToken, monitorLog);
        }

        private ITmCleanerLlmAuditService EnsureInner()
        {
            // Once the inner service exists, calls return it without taking the lock.
            if (_inner != null)
            {
                return _inner;
            }

            lock (_syncRoot)
            {
                // The second null check inside the lock means callers that race on first use share
                // one instance. If the factory throws, _inner stays null and the next call tries
                // again.
                return _inner ?? (_inner = _factory());
            }
        }
    }

    internal sealed class TmCleanerLazyLoadControl : UserControl, IUIControl
    {
        private readonly Func<Control> _controlFactory;
        private readonly Button _openButton;
        /// <summary>
        /// Set for the length of a load, so further clicks during that time do nothing.
        /// </summary>
        private bool _isLoading;

        public TmCleanerLazyLoadControl(string message, string buttonText, Func<Control> controlFactory)
        {
            _controlFactory = controlFactory ?? throw new ArgumentNullException(nameof(controlFactory));
            Dock = DockStyle.Fill;
            Padding = new Padding(8);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var label = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Text = string.IsNullOrWhiteSpace(message)
                    ? "TM Cleaner is ready."
                    : message
            };

            _openButton = new Button
            {
                AutoSize = true,
                Text = string.IsNullOrWhiteSpace(buttonText)
                    ? "Open"
                    : buttonText
            };
            _openButton.Click += (sender, e) => BeginLoadFullControl();

            layout.Controls.Add(label, 0, 0);
            layout.Controls.Add(_openButton, 0, 1);

            Controls.Add(layout);
            TmCleanerUiTheme.Apply(this);
        }

        private void BeginLoadFullControl()
        {
            // Ignores a click that arrives while a load is already under way.
            if (_isLoading)
            {
                return;
            }

            _isLoading = true;
            _openButton.Enabled = false;
            _openButton.Text = "Opening...";

            // BeginInvoke needs a window handle and throws without one, so the load runs directly
            // in that case. With a handle, the load is queued and runs after the Click handler has
            // returned.
            if (IsHandleCreated)
            {
                BeginInvoke((Action)LoadFullControl);
            }
            else
            {
                LoadFullControl();
            }
        }

        private void LoadFullControl()
        {
            var previousCursor = Cursor.Current;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                var control = _controlFactory();
                // A null result is sent down the same catch path as an exception, so it also ends
                // with the fallback label.
                if (control == null)
                {
                    throw new InvalidOperationException("TM Cleaner control factory returned null.");
                }

                control.Dock = DockStyle.Fill;
                // Clear removes the message and button, so the built control is the only child.
                Controls.Clear();
                Controls.Add(control);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The user sees the generic fallback text
                // below.
                LocalLogger.AppendDebugLog("[TmCleaner] Lazy ViewPart load failed: " + ex.Message);
                Controls.Clear();
                Controls.Add(new TmCleanerStartupFallbackControl(
                    "TM Cleaner could not be opened. See ai_debug_log.txt for details."));
            }
            finally
            {
                Cursor.Current = previousCursor;
                // Either path removes the Open button, so resetting the flag cannot start a second
                // load from the placeholder.
                _isLoading = false;
            }
        }
    }
}
