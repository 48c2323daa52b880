/*
 * Holds six on/off switches. CreateDisabled leaves all of them false. CreateDefaultEnabled turns
 * on workspace, lifecycle guards, view part enhancement and the write service, and leaves inline
 * edit and the save pipeline off.
 */
namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Core
{
    public sealed class TmCleanerFeatureFlags
    {
        public bool EnableWorkspace { get; set; }
        public bool EnableInlineEdit { get; set; }
        public bool EnableSavePipeline { get; set; }
        public bool EnableLifecycleGuards { get; set; }
        public bool EnableTmViewPartEnhancement { get; set; }
        public bool EnableTmWriteService { get; set; }

        public static TmCleanerFeatureFlags CreateDisabled()
        {
            return new TmCleanerFeatureFlags();
        }

        public static TmCleanerFeatureFlags CreateDefaultEnabled()
        {
            return new TmCleanerFeatureFlags
            {
                EnableWorkspace = true,
                EnableLifecycleGuards = true,
                EnableTmViewPartEnhancement = true,
                EnableTmWriteService = true
            };
        }
    }
}
