/*
 * Builds a list of translation provider URI candidates from one cascade entry, read through
 * dynamic access: first the main translation provider, then each project translation memory in
 * enumeration order. Each candidate's Enabled, PerformNormalSearch and PerformConcordanceSearch
 * value is the entry-level flag ANDed with the provider's own flag, with every TryGetDynamicBool
 * call given true as its last argument. Each of the two sections swallows its own exceptions, so a
 * failure while reading project memories still leaves any main provider candidate in the result.
 */
namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchBilingualProcessor : Sdl.FileTypeSupport.Framework.BilingualApi.AbstractBilingualContentProcessor
    {
        private static System.Collections.Generic.List<TranslationProviderUriCandidate> CollectTranslationProviderUriCandidates(dynamic cascadeEntry)
        {
            System.Collections.Generic.List<TranslationProviderUriCandidate> candidates = new System.Collections.Generic.List<TranslationProviderUriCandidate>();
            bool enabled = TryGetDynamicBool(cascadeEntry, "Enabled", true);
            bool normal = TryGetDynamicBool(cascadeEntry, "PerformNormalSearch", true);
            bool concordance = TryGetDynamicBool(cascadeEntry, "PerformConcordanceSearch", true);
            try
            {
                // An entry with no readable main provider URI adds no candidate here, and project
                // memories are still examined.
                dynamic mainTranslationProviders = cascadeEntry?.MainTranslationProvider;
                System.Uri mainUri = TryGetTranslationProviderUri(mainTranslationProviders);
                if (mainUri != null)
                {
                    candidates.Add(new TranslationProviderUriCandidate
                    {
                        Role = "MainTranslationProvider",
                        Uri = mainUri,
                        Enabled = enabled && TryGetDynamicBool(mainTranslationProviders, "Enabled", true),
                        PerformNormalSearch = normal && TryGetDynamicBool(mainTranslationProviders, "PerformNormalSearch", true),
                        PerformConcordanceSearch = concordance && TryGetDynamicBool(mainTranslationProviders, "PerformConcordanceSearch", true)
                    });
                }
            }
            catch
            {
            }

            try
            {
                object tms = cascadeEntry?.ProjectTranslationMemories;
                // Casting to the non-generic IEnumerable lets any collection type be walked; a
                // null or non-enumerable value skips the whole section.
                System.Collections.IEnumerable enumerable = tms as System.Collections.IEnumerable;
                if (enumerable != null)
                {
                    int index = 0;
                    foreach (object item in enumerable)
                    {
                        System.Uri itemUri = TryGetTranslationProviderUri(item);
                        if (itemUri != null)
                        {
                            candidates.Add(new TranslationProviderUriCandidate
                            {
                                Role = "ProjectTranslationMemory[" + index + "]",
                                Uri = itemUri,
                                Enabled = enabled && TryGetDynamicBool(item, "Enabled", true),
                                PerformNormalSearch = normal && TryGetDynamicBool(item, "PerformNormalSearch", true),
                                PerformConcordanceSearch = concordance && TryGetDynamicBool(item, "PerformConcordanceSearch", true)
                            });
                        }
                        // The index advances even for items without a URI, so role labels keep
                        // each memory's original position; if memory [1] has no URI, the next
                        // candidate is still labeled [2].
                        index++;
                    }
                }
            }
            catch
            {
            }

            // The list may be empty but is never null.
            return candidates;
        }
    }
}
