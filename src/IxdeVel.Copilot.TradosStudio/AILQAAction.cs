/*
 * Adds an editor context-menu entry, also bound to Alt+4, that runs the "lqa" bilingual action of
 * SegmentProcessor on the document open in the editor.
 */
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations;

namespace IxdeVel.Copilot.TradosStudio
{

    [Action("IxdeVelCopilotLQA", Name = "IxdeVel Copilot AI LQA", Description = "Run IxdeVel Copilot AI LQA on the active segment")]
    [ActionLayout(typeof(TranslationStudioDefaultContextMenus.EditorDocumentContextMenuLocation), 11, DisplayType = DisplayType.Large)]
    [Shortcut(System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.D4)]  
    public class AILQAAction : AbstractAction
    {

        /// <summary>
        /// The base method returns void, so async void lets the body await the processor, and the
        /// call returns to the host at the first incomplete await.
        /// </summary>
        protected override async void Execute()
        {
            // get active document
            var controller = Sdl.Desktop.IntegrationApi.ApplicationHost<Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application.GetController<EditorController>();
            // Stops when there is no editor controller, no open document or no selected segment
            // pair.
            if (controller?.ActiveDocument?.ActiveSegmentPair == null) return;
            var processor = new SegmentProcessor();
            await processor.ExecuteBilingualAction("lqa", controller.ActiveDocument);
        }

    }
}
