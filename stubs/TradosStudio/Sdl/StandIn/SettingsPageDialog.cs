// Stand-in for the Trados Studio host runtime (task settings dialog), written from the add-in's callers; not the vendor's code.
using System;
using System.Reflection;
using System.Windows.Forms;
using Sdl.Core.Settings;
using Sdl.ProjectAutomation.AutomaticTasks;

namespace Sdl.StandIn
{
    /// <summary>
    /// Shows a settings page (AbstractSettingsPage) the way Studio's batch-settings dialog does:
    /// DataSource = the settings bundle, GetControl, OnActivate; OK validates and saves.
    /// </summary>
    public class SettingsPageDialog : Form
    {
        public SettingsPageDialog(AbstractSettingsPage page, ISettingsBundle bundle, string title)
        {
            Page = page;
            Page.DataSource = bundle;
            Text = title;
            Width = 1000;
            Height = 760;
            StartPosition = FormStartPosition.CenterScreen;

            var control = (Control)Page.GetControl();
            control.Dock = DockStyle.Fill;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK" };
            ok.Click += (s, e) => SaveAndClose();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(control);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            Page.OnActivate();
        }

        public AbstractSettingsPage Page { get; private set; }

        /// <summary>The page of a task's [RequiresSettings], or the type itself when it is a page.</summary>
        public static Type GetPageType(Type taskOrPageType)
        {
            return typeof(AbstractSettingsPage).IsAssignableFrom(taskOrPageType)
                ? taskOrPageType
                : taskOrPageType.GetCustomAttribute<RequiresSettingsAttribute>()?.SettingsPageType;
        }

        public static SettingsPageDialog Create(Type taskOrPageType, ISettingsBundle bundle)
        {
            var pageType = GetPageType(taskOrPageType) ?? throw new ArgumentException(taskOrPageType + " has no settings page.");
            var title = taskOrPageType.GetCustomAttribute<AutomaticTaskAttribute>()?.Name ?? pageType.Name;
            return new SettingsPageDialog((AbstractSettingsPage)Activator.CreateInstance(pageType), bundle, title);
        }

        /// <summary>Shows the dialog modally; true when the page was saved.</summary>
        public static bool Show(Type taskOrPageType, ISettingsBundle bundle, IWin32Window owner = null)
        {
            using (var dialog = Create(taskOrPageType, bundle))
            {
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>Validates and saves the page, then closes with OK; stays open when validation fails.</summary>
        public bool SaveAndClose()
        {
            if (!Page.ValidateInput())
            {
                return false;
            }

            Page.Save();
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Page.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
