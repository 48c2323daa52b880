/*
 * Reports whether a dynamically typed translation memory configuration holds at least one entry,
 * treating a null object or any runtime failure as having none.
 */
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.ProjectAutomation.Core;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        // 检查是否有PreTranslate相关的配置（简化.NET 4.8兼容版本）
        private static bool HasTranslationProviderEntries(dynamic tmConfig)
        {
            // Member lookups on dynamic bind at runtime, so a missing Entries or Count member
            // throws here.
            try
            {
                // 直接检查Entries属性
                return tmConfig != null && tmConfig.Entries != null && tmConfig.Entries.Count > 0;
            }
            catch
            {
                // Any exception, including a binding failure, reads as no entries.
                return false;
            }
        }
    }
}
