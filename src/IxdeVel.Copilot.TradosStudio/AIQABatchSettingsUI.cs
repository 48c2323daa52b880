using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// AI QA dedicated batch task settings panel.
    /// </summary>
    public class AIQABatchSettingsUI : AIBatchSettingsUI
    {
        /// <summary>
        /// Switches the shared batch settings panel into its quality assurance variant; everything
        /// else is inherited unchanged.
        /// </summary>
        protected override bool IsQualityAssuranceMode => true;
    }
}
