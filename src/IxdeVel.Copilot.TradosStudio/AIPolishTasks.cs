/*
 * Adds three commands to the Trados Studio editor's document context menu, bound to Alt+3, Alt+5
 * and Alt+S and placed at positions 10, 12 and 13. The polish and explain actions get the active
 * document from the EditorController and stop if it has no active segment pair. Otherwise they
 * pass the document and an operation name to a new SegmentProcessor. The settings action only
 * calls AISettingsActionHost.Show.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.ProjectAutomation.Core;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;
using Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Trados Studio Action for AI Polish
    /// </summary>
    [Action("IxdeVelCopilotPolish",
        Name = "IxdeVel Copilot AI Polish",
        Description = "Polish or translate the active segment with IxdeVel Copilot")]
    [ActionLayout(typeof(TranslationStudioDefaultContextMenus.EditorDocumentContextMenuLocation), 10, DisplayType = DisplayType.Caption | DisplayType.Icon)]
    [Shortcut(Keys.Alt | Keys.D3)]
    public class AIPolishAction : AbstractAction
    {
        /// <summary>
        /// Execute must return void to override, so it is async void; Studio gets control back at
        /// the first await while the processor keeps running.
        /// </summary>
        protected override async void Execute()
        {
            // Each null-conditional step lets a missing controller, no open document or no active
            // segment end as a null segmentPair, which the next check turns into a silent return.
            var editorController = ApplicationHost<SdlTradosStudioApplication>.Application.GetController<EditorController>();
            var document = editorController?.ActiveDocument;
            var segmentPair = document?.ActiveSegmentPair;

            if (segmentPair == null)
                return;

            // A new processor is made on each call, so no processor state is carried between
            // invocations.
            var processor = new SegmentProcessor();
            // The segment pair is only checked here; the processor receives the whole document,
            // and the string picks the operation.
            await processor.ExecuteBilingualAction("polish", document);
        }
    }

    [Action("IxdeVelCopilotExplain",
        Name = "IxdeVel Copilot AI Explain Source",
        Description = "Explain the active source segment with IxdeVel Copilot")]
    [ActionLayout(typeof(TranslationStudioDefaultContextMenus.EditorDocumentContextMenuLocation), 12, DisplayType = DisplayType.Caption | DisplayType.Icon)]
    [Shortcut(Keys.Alt | Keys.D5)]
    public class AIExplainAction : AbstractAction
    {
        /// <summary>
        /// Same flow as the polish action, differing only in the operation name "explain" and the
        /// menu position.
        /// </summary>
        protected override async void Execute()
        {
            var editorController = ApplicationHost<SdlTradosStudioApplication>.Application.GetController<EditorController>();
            var document = editorController?.ActiveDocument;
            var segmentPair = document?.ActiveSegmentPair;

            if (segmentPair == null)
                return;

            var processor = new SegmentProcessor();
            await processor.ExecuteBilingualAction("explain", document);
        }
    }

    /// <summary>
    /// Trados Studio Action for AI Polish Settings
    /// </summary>
    [Action("IxdeVelAiPolishSettings",
        Name = "IxdeVel Copilot AI Polish Settings",
        Description = "Configure AI Polish access and AI model API settings")]
    [ActionLayout(typeof(TranslationStudioDefaultContextMenus.EditorDocumentContextMenuLocation), 13, DisplayType = DisplayType.Caption | DisplayType.Icon)]
    [Shortcut(Keys.Alt | Keys.S)]
    public class AIPolishSettingsAction : AbstractAction
    {
        /// <summary>
        /// Unlike the other two actions, this one runs without checking for an open document or
        /// active segment.
        /// </summary>
        protected override void Execute()
        {
            AISettingsActionHost.Show();
        }
    }

}
