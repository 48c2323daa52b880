/*
 * Gathers the translation provider URIs that a translation memory cascade entry points at, and
 * maps such a URI to a local .sdltm file path. Both helpers are static and share no state. Dynamic
 * member reads are wrapped in catch-all blocks, so a missing or failing member shortens the result
 * instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        #region TM Search Setting Extraction


        /// <summary>
        /// Adds the main provider's URI first, then one candidate per project translation memory
        /// that yields a URI. Each flag is the entry-level value AND the item's own value, with
        /// true passed as the fallback, so false at either level wins.
        /// </summary>
        private static List<TranslationProviderUriCandidate> CollectTranslationProviderUriCandidates(dynamic cascadeEntry)
        {
            var results = new List<TranslationProviderUriCandidate>();

            bool hostEnabled = TryGetDynamicBool(cascadeEntry, "Enabled", true);
            bool normalEnabled = TryGetDynamicBool(cascadeEntry, "PerformNormalSearch", true);
            bool concordanceEnabled = TryGetDynamicBool(cascadeEntry, "PerformConcordanceSearch", true);

            // The main provider and the project memories are read in separate try blocks, so an
            // exception in one still keeps any candidates the other added.
            try
            {
                dynamic mainProvider = cascadeEntry?.MainTranslationProvider;
                dynamic uri = TryGetTranslationProviderUri(mainProvider);
                if (uri != null)
                {
                    results.Add(new TranslationProviderUriCandidate
                    {
                        Role = "MainTranslationProvider",
                        Uri = uri,
                        Enabled = hostEnabled && TryGetDynamicBool(mainProvider, "Enabled", true),
                        PerformNormalSearch = normalEnabled && TryGetDynamicBool(mainProvider, "PerformNormalSearch", true),
                        PerformConcordanceSearch = concordanceEnabled && TryGetDynamicBool(mainProvider, "PerformConcordanceSearch", true)
                    });
                }
            }
            catch
            {
            }

            try
            {
                dynamic projectTranslationMemories = cascadeEntry?.ProjectTranslationMemories;
                if (projectTranslationMemories is IEnumerable pItems)
                {
                    // idx advances for every item, including skipped ones, so the role label keeps
                    // the item's position. For example, if item 0 has no URI, the next candidate
                    // is labelled "ProjectTranslationMemory[1]".
                    int idx = 0;
                    foreach (object item in pItems)
                    {
                        Uri uri = TryGetTranslationProviderUri(item);
                        if (uri == null)
                        {
                            idx++;
                            continue;
                        }

                        results.Add(new TranslationProviderUriCandidate
                        {
                            Role = "ProjectTranslationMemory[" + idx + "]",
                            Uri = uri,
                            Enabled = hostEnabled && TryGetDynamicBool(item, "Enabled", true),
                            PerformNormalSearch = normalEnabled && TryGetDynamicBool(item, "PerformNormalSearch", true),
                            PerformConcordanceSearch = concordanceEnabled && TryGetDynamicBool(item, "PerformConcordanceSearch", true)
                        });

                        idx++;
                    }
                }
            }
            catch
            {
            }

            return results;
        }


        /// <summary>
        /// Builds candidate strings in order: the local path for file URIs, the original string,
        /// then the local path again. Returns true with the first candidate that ends in .sdltm
        /// after normalization. Otherwise returns false with tmPath left null.
        /// </summary>
        private static bool TryResolveSdltmFilePath(Uri tmUri, string projectLocalFolder, out string tmPath)
        {
            tmPath = null;
            if (tmUri == null)
                return false;

            var candidatePaths = new List<string>();

            // Each read has its own try because IsFile and LocalPath throw on a relative Uri,
            // while OriginalString can still supply a candidate.
            try
            {
                if (tmUri.IsFile)
                    candidatePaths.Add(tmUri.LocalPath);
            }
            catch { }

            try
            {
                string original = tmUri.OriginalString ?? tmUri.ToString();
                if (!string.IsNullOrWhiteSpace(original))
                    candidatePaths.Add(original);
            }
            catch { }

            try
            {
                string uriText = tmUri.LocalPath;
                if (!string.IsNullOrWhiteSpace(uriText))
                    candidatePaths.Add(uriText);
            }
            catch { }

            foreach (string rawCandidate in candidatePaths.Where(candidate => !string.IsNullOrWhiteSpace(candidate)))
            {
                string candidate = AIBatchBilingualProcessor.NormalizeSdltmPathCandidate(rawCandidate);
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                // The extension check ignores case, so "Main.SDLTM" is accepted.
                if (!candidate.EndsWith(".sdltm", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The first accepted candidate ends the search, and later candidates are never
                // examined.
                tmPath = AIBatchBilingualProcessor.ResolveSdltmPathAgainstProject(candidate, projectLocalFolder);
                return true;
            }

            return false;
        }
        #endregion
    }
}
