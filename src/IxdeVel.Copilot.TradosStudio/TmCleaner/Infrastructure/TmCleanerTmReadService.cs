/*
 * Loads every unit of a translation memory file, up to an optional cap, as audit items for
 * scanning. It opens the file, resolves a language direction and pages forward in batches of 100.
 * Each unit with a ResourceId is turned into one item that combines the resolved cultures, source
 * and target segment projections, tag markers taken from the native text, and field JSON from
 * FileBasedTmAccessor.SerializeFieldValues. Reading stops at the cap, at an empty or short batch,
 * or when the iterator throws, and returns the items collected so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerTmReadService : ITmCleanerTmReadService
    {
        public IReadOnlyList<TmCleanerAuditItem> ReadAll(string tmPath, int maxCount)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                throw new InvalidOperationException("TM path is required.");
            }

            // Only trimmed, not made absolute, so each item's TmPath keeps the path as the caller
            // passed it.
            var normalizedPath = tmPath.Trim();
            if (!File.Exists(normalizedPath))
            {
                throw new InvalidOperationException($"TM file does not exist: {normalizedPath}");
            }

            var results = new List<TmCleanerAuditItem>();
            var tm = new FileBasedTranslationMemory(normalizedPath);
            var languageDirection = ResolveLanguageDirection(tm);
            var iterator = new RegularIterator(100)
            {
                Forward = true
            };
            // A maxCount of zero or less means no cap.
            var limit = maxCount <= 0 ? int.MaxValue : maxCount;

            while (results.Count < limit)
            {
                TranslationUnit[] batch;
                try
                {
                    // A batch that throws ends the read, and the items gathered so far are
                    // returned. The log number is the count of items collected.
                    batch = languageDirection.GetTranslationUnits(ref iterator);
                }
                catch (Exception ex)
                {
                    LocalLogger.AppendDebugLog($"[TmCleaner] ReadAll aborted on invalid TU near #{results.Count}: {ex.Message}");
                    break;
                }

                if (batch == null || batch.Length == 0)
                {
                    break;
                }

                foreach (var unit in batch)
                {
                    // Units without a ResourceId are skipped because the item's TuId and TuGuid
                    // are taken from it.
                    if (unit == null || unit.ResourceId == null)
                    {
                        continue;
                    }

                    // Cultures are resolved per unit, with the TM's language direction passed
                    // along to the resolver.
                    var cultures = TmCleanerAuditCultureResolver.Resolve(unit, languageDirection);
                    var sourceProjection = TmCleanerSegmentProjectionService.Project(unit.SourceSegment);
                    var targetProjection = TmCleanerSegmentProjectionService.Project(unit.TargetSegment);

                    results.Add(new TmCleanerAuditItem
                    {
                        TuId = unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture),
                        TuGuid = unit.ResourceId.Guid.ToString("D"),
                        TmPath = normalizedPath,
                        Source = sourceProjection.ReviewText,
                        Target = targetProjection.ReviewText,
                        SourceRawText = sourceProjection.NativeText,
                        TargetRawText = targetProjection.NativeText,
                        SourcePlainText = sourceProjection.PlainText,
                        TargetPlainText = targetProjection.PlainText,
                        SourceCulture = cultures.SourceCulture,
                        TargetCulture = cultures.TargetCulture,
                        FieldValuesJson = FileBasedTmAccessor.SerializeFieldValues(unit),
                        SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                        TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                        SourceTagContextJson = sourceProjection.TagContextJson,
                        TargetTagContextJson = targetProjection.TagContextJson,
                        TagProjectionSchemaVersion = 1
                    });

                    // Stops inside the batch once the cap is reached, and the while condition then
                    // ends the loop.
                    if (results.Count >= limit)
                    {
                        break;
                    }
                }

                // A batch shorter than the requested 100 is taken as the last one.
                if (batch.Length < 100)
                {
                    break;
                }
            }

            return results;
        }

        /// <summary>
        /// Prefers the TM's own LanguageDirection, then the result of GetLanguageDirection for the
        /// first supported direction, which is returned as is. It throws only when neither exists.
        /// </summary>
        private static ITranslationMemoryLanguageDirection ResolveLanguageDirection(FileBasedTranslationMemory tm)
        {
            if (tm.LanguageDirection != null)
            {
                return tm.LanguageDirection;
            }

            if (tm.SupportedLanguageDirections != null && tm.SupportedLanguageDirections.Count > 0)
            {
                return tm.GetLanguageDirection(tm.SupportedLanguageDirections[0]);
            }

            throw new InvalidOperationException("Unable to resolve TM language direction.");
        }
    }
}
