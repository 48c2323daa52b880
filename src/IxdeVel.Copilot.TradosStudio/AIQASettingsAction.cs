/*
 * Adds an editor context-menu entry, bound to Alt+Shift+S, that opens the settings form through a
 * static helper.
 */
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi.Extensions;

namespace IxdeVel.Copilot.TradosStudio
{
    internal static class AISettingsActionHost
    {
        public static void Show()
        {
            var form = new SettingsForm();
            // ShowDialog shows the form modally, so Show returns only after the user closes it.
            form.ShowDialog();
        }
    }

    [Action("IxdeVelAiQaSettings", Name = "IxdeVel Copilot AI QA Settings", Description = "Configure AI QA access and AI model API settings")]
    [ActionLayout(typeof(Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations.TranslationStudioDefaultContextMenus.EditorDocumentContextMenuLocation), 14, DisplayType = DisplayType.Large)]
    [Shortcut(Keys.S | Keys.Alt | Keys.Shift)]
    public class AIQASettingsAction : Sdl.Desktop.IntegrationApi.AbstractAction
    {
        /// <summary>
        /// Execute only delegates to the helper, so any other caller of AISettingsActionHost.Show
        /// opens the same dialog.
        /// </summary>
        protected override void Execute()
        {
            AISettingsActionHost.Show();
        }
    }
}
