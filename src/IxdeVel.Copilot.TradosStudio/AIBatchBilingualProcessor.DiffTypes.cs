using System;
using System.Windows.Forms;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.LanguagePlatform.Core;
using Sdl.ProjectAutomation.Core;
using Sdl.Terminology.TerminologyProvider.Core;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// AI Batch Bilingual Processor - based on bilingual content processing
    /// </summary>
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Differential processing type
        /// </summary>
        public enum DiffType
        {
            Equal,   // Consistent, keep unchanged
            Delete,  // Only exists in original text
            Insert   // Only exists in modified text
        }

        /// <summary>
        /// Differential processing result item
        /// </summary>
        public class DiffItem
        {
            /// <summary>
            /// Equal items appear in both texts, Delete only in the original, Insert only in the
            /// revised one.
            /// </summary>
            public DiffType Type;
            public string Text;
        }

        /// <summary>
        /// Records a tag token together with its character offset in the plain text, so tags can be
        /// put back at matching positions after the text is revised.
        /// </summary>
        private sealed class TagMarkerPoint
        {
            public int PlainOffset { get; set; }
            public string Token { get; set; }
        }

        /// <summary>
        /// Pairs an index in the template with the matching index in the polished text, marking a
        /// point where both agree.
        /// </summary>
        private sealed class LcsAnchorPoint
        {
            public int TemplateIndex { get; set; }
            public int PolishedIndex { get; set; }
        }

        private sealed partial class AcronymTokenMatch
        {
        }
    }
}
