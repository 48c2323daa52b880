/*
 * Declares a private three-valued enum nested in the bilingual processor that labels diff
 * operations as equal, deleted or inserted.
 */
using Sdl.FileTypeSupport.Framework.BilingualApi;


namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        private enum DiffType
        {
            Equal = 0,
            Delete = 1,
            Insert = 2
        }
    }
}
