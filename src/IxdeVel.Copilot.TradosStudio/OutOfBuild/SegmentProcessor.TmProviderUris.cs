/*
 * Gathers translation-memory URIs from a dynamically typed cascade entry and maps one such URI to
 * a local .sdltm path. CollectTranslationProviderUriCandidates reads the entry's main provider and
 * each project translation memory, labelling every URI with a role and its effective search flags.
 * TryResolveSdltmFilePath tries several string forms of a single URI until one normalizes to an
 * .sdltm path, then resolves it against the project folder. Both methods swallow exceptions from
 * dynamic or URI access, so missing members yield fewer results instead of errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.Services;
using Sdl.ProjectAutomation.Core;
using Sdl.Core.Globalization;
using Sdl.ProjectAutomation.AutomaticTasks;
using Sdl.ProjectAutomation.FileBased;
using Sdl.ProjectAutomation.Settings;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations;


namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        private static List<TranslationProviderUriCandidate> CollectTranslationProviderUriCandidates(dynamic cascadeEntry)
        {
            var results = new List<TranslationProviderUriCandidate>();

            // Entry flags default to true when absent; each candidate's flag is the entry flag
            // ANDed with the provider's own, so a disabled entry disables every candidate it
            // produces.
            bool entryEnabled = TryGetDynamicBool(cascadeEntry, "Enabled", true);
            bool entryPerformNormalSearch = TryGetDynamicBool(cascadeEntry, "PerformNormalSearch", true);
            bool entryPerformConcordanceSearch = TryGetDynamicBool(cascadeEntry, "PerformConcordanceSearch", true);

            // Kept in its own try so a failure reading the main provider still lets project
            // memories be collected.
            try
            {
                var mainTranslationProvider = cascadeEntry?.MainTranslationProvider;
                var mainTranslationProviderUri = TryGetTranslationProviderUri(mainTranslationProvider);
                if (mainTranslationProviderUri != null)
                {
                    results.Add(new TranslationProviderUriCandidate
                    {
                        Role = "MainTranslationProvider",
                        Uri = mainTranslationProviderUri,
                        Enabled = entryEnabled
                            && TryGetDynamicBool(mainTranslationProvider, "Enabled", true),
                        PerformNormalSearch = entryPerformNormalSearch
                            && TryGetDynamicBool(mainTranslationProvider, "PerformNormalSearch", true),
                        PerformConcordanceSearch = entryPerformConcordanceSearch
                            && TryGetDynamicBool(mainTranslationProvider, "PerformConcordanceSearch", true)
                    });
                }
            }
            catch
            {
            }

            try
            {
                var projectTranslationMemories = cascadeEntry?.ProjectTranslationMemories;
                // A null or non-enumerable value is skipped, adding no candidates.
                if (projectTranslationMemories is IEnumerable memoriesEnumerable)
                {
                    // The index advances for every item, including ones without a URI, so roles
                    // keep positions: if item 0 has no URI, the first candidate added is
                    // ProjectTranslationMemory[1].
                    int tmIndex = 0;
                    foreach (var translationProvider in memoriesEnumerable)
                    {
                        var translationProviderUri = TryGetTranslationProviderUri(translationProvider);
                        if (translationProviderUri != null)
                        {
                            results.Add(new TranslationProviderUriCandidate
                            {
                                Role = $"ProjectTranslationMemory[{tmIndex}]",
                                Uri = translationProviderUri,
                                Enabled = entryEnabled
                                    && TryGetDynamicBool(translationProvider, "Enabled", true),
                                PerformNormalSearch = entryPerformNormalSearch
                                    && TryGetDynamicBool(translationProvider, "PerformNormalSearch", true),
                                PerformConcordanceSearch = entryPerformConcordanceSearch
                                    && TryGetDynamicBool(translationProvider, "PerformConcordanceSearch", true)
                            });
                        }

                        tmIndex++;
                    }
                }
            }
            catch
            {
            }

            // May be empty; the main provider, when present, comes first, then project memories in
            // enumeration order.
            return results;
        }

        private static bool TryResolveSdltmFilePath(Uri tmUri, string projectLocalFolder, out string tmPath)
        {
            tmPath = null;
            if (tmUri == null)
            {
                return false;
            }

            // Candidates are tried in insertion order; the final LocalPath may repeat the first
            // entry, which is harmless because the first match returns.
            var candidates = new List<string>();
            try
            {
                if (tmUri.IsFile)
                {
                    candidates.Add(tmUri.LocalPath);
                }
            }
            catch
            {
            }

            try
            {
                // OriginalString keeps the text as constructed, covering relative URIs for which
                // LocalPath throws.
                var rawString = tmUri.OriginalString ?? tmUri.ToString();
                if (!string.IsNullOrWhiteSpace(rawString))
                {
                    candidates.Add(rawString);
                }
            }
            catch
            {
            }

            try
            {
                var localPath = tmUri.LocalPath;
                if (!string.IsNullOrWhiteSpace(localPath))
                {
                    candidates.Add(localPath);
                }
            }
            catch
            {
            }

            foreach (var candidate in candidates.Where(candidate => !string.IsNullOrWhiteSpace(candidate)))
            {
                var normalized = NormalizeSdltmPathCandidate(candidate);
                if (string.IsNullOrWhiteSpace(normalized) || !normalized.EndsWith(".sdltm", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // True is returned whatever the resolver yields for this path.
                tmPath = ResolveSdltmPathAgainstProject(normalized, projectLocalFolder);
                return true;
            }

            // No candidate had the .sdltm ending, so tmPath stays null.
            return false;
        }
    }
}
