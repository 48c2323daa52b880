/*
 * Exposes a server TM language direction through the same accessor interface as the file-based
 * accessor, but read-only. Paging and filtering follow the file accessor's logic, using the
 * direction passed in at construction rather than opening a file. Snapshots and field JSON come
 * from FileBasedTmAccessor.ToSnapshot, so both kinds have the same shape. A null direction is
 * accepted at construction and is only rejected by EnsureDirection when a read runs. Save never
 * writes; it reports every non-null operation as skipped.
 */
using System;
using System.Globalization;
using System.Linq;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class ServerBasedTmAccessor : ITmCleanerTmAccessor
    {
        private const int DefaultPageSize = 100;

        private readonly ITranslationMemoryLanguageDirection _languageDirection;
        private readonly string _displayName;
        private readonly TmCleanerFieldFilterService _fieldFilterService;

        public ServerBasedTmAccessor(ITranslationMemoryLanguageDirection languageDirection, string displayName)
        {
            _languageDirection = languageDirection;
            // A blank display name falls back to a fixed label. Other names are trimmed.
            _displayName = string.IsNullOrWhiteSpace(displayName) ? "Server TM" : displayName.Trim();
            _fieldFilterService = new TmCleanerFieldFilterService();
        }

        public TmCleanerTmAccessorKind Kind => TmCleanerTmAccessorKind.ServerBased;

        public string DisplayName => _displayName;

        /// <summary>
        /// Always false, which matches Save never writing.
        /// </summary>
        public bool CanWrite => false;

        /// <summary>
        /// A missing direction also lands in the catch, so it is logged and reported as 0 instead
        /// of thrown.
        /// </summary>
        public int CountTranslationUnits()
        {
            try
            {
                EnsureDirection();
                return _languageDirection.GetTranslationUnitCount();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog($"[TmCleaner] CountTranslationUnits failed: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Unlike CountTranslationUnits, a missing direction throws here because EnsureDirection
        /// runs outside any try. The offset counts filtered matches, and every call starts a new
        /// iterator at the beginning. Example: offset 100 with limit 100 reads matches 0 through
        /// 199 and returns matches 100 through 199.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<TmCleanerTuSnapshot> ReadPage(int offset, int limit, System.Collections.Generic.IReadOnlyList<TmCleanerFieldFilter> filters)
        {
            EnsureDirection();
            var safeOffset = Math.Max(0, offset);
            var safeLimit = limit <= 0 ? DefaultPageSize : limit;
            var results = new System.Collections.Generic.List<TmCleanerTuSnapshot>();
            var filteredOrdinal = 0;
            var iterator = new RegularIterator(DefaultPageSize)
            {
                Forward = true
            };

            while (results.Count < safeLimit)
            {
                TranslationUnit[] batch;
                try
                {
                    // A failing batch ends the read and returns the results collected so far,
                    // instead of propagating the error.
                    batch = _languageDirection.GetTranslationUnits(ref iterator);
                }
                catch (Exception ex)
                {
                    LocalLogger.AppendDebugLog($"[TmCleaner] ReadPage aborted on invalid TU near #{results.Count}: {ex.Message}");
                    break;
                }

                if (batch == null || batch.Length == 0)
                {
                    break;
                }

                foreach (var unit in batch.Where(x => x != null && x.ResourceId != null))
                {
                    var snapshot = FileBasedTmAccessor.ToSnapshot(unit);
                    if (!_fieldFilterService.Matches(snapshot.FieldValuesJson, filters))
                    {
                        continue;
                    }

                    // Only units that passed the filter increase the ordinal, so skipping is by
                    // matching position.
                    if (filteredOrdinal++ < safeOffset)
                    {
                        continue;
                    }

                    results.Add(snapshot);

                    if (results.Count >= safeLimit)
                    {
                        break;
                    }
                }

                // A batch shorter than 100 is taken as the end of the TM.
                if (batch.Length < DefaultPageSize)
                {
                    break;
                }
            }

            return results;
        }

        public TmCleanerTuSnapshot ReadByToken(string tuId, string tuGuid)
        {
            // Checked before the token is parsed, so a missing direction throws even for a
            // malformed token, while a malformed token with a direction present gives null.
            EnsureDirection();
            if (!int.TryParse((tuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ||
                !Guid.TryParse((tuGuid ?? string.Empty).Trim(), out var guid))
            {
                return null;
            }

            TranslationUnit unit;
            try
            {
                unit = _languageDirection.GetTranslationUnit(new PersistentObjectToken(id, guid));
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog($"[TmCleaner] ReadByToken failed for TU {id}: {ex.Message}");
                return null;
            }

            return unit == null ? null : FileBasedTmAccessor.ToSnapshot(unit);
        }

        public TmCleanerTmWriteResult Save(System.Collections.Generic.IEnumerable<TmCleanerPendingChange> operations, string changedBy)
        {
            // Null entries are not counted, and null operations count as 0. Attempted and
            // SkippedCount are always equal because nothing is written.
            var attempted = operations == null ? 0 : operations.Count(x => x != null);
            return new TmCleanerTmWriteResult
            {
                Attempted = attempted,
                SkippedCount = attempted,
                Message = "Server-based TM writeback is not enabled in this build; scan, snapshot backup, reports, and export are supported."
            };
        }

        private void EnsureDirection()
        {
            if (_languageDirection == null)
            {
                throw new InvalidOperationException("Server TM language direction is not available. Open and authenticate the server TM in Trados Studio first.");
            }
        }
    }
}
