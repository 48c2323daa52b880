/*
 * Carries a view of a translation memory's current state: its path, the active unit and its token,
 * the row count and paging of the active page with that page's units, and any explicitly selected
 * units. It only holds values and has no behavior beyond its defaults.
 */
using System.Collections.Generic;
using Sdl.LanguagePlatform.TranslationMemory;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    internal sealed class TmCleanerTmContextSnapshot
    {
        /// <summary>
        /// Strings start empty, numbers at zero and both lists empty, so readers need no null
        /// checks on them. ActiveTranslationUnit is left null until a caller sets it.
        /// </summary>
        public TmCleanerTmContextSnapshot()
        {
            TmPath = string.Empty;
            ActiveTuToken = string.Empty;
            ActivePageRowCount = 0;
            ActivePageIndex = 0;
            ActivePageSize = 0;
            HasExplicitSelection = false;
            ActivePageTranslationUnits = new List<TranslationUnit>();
            SelectedTranslationUnits = new List<TranslationUnit>();
        }

        public string TmPath { get; set; }
        public string ActiveTuToken { get; set; }
        public int ActivePageRowCount { get; set; }
        public int ActivePageIndex { get; set; }
        public int ActivePageSize { get; set; }
        public bool HasExplicitSelection { get; set; }
        public TranslationUnit ActiveTranslationUnit { get; set; }
        public List<TranslationUnit> ActivePageTranslationUnits { get; set; }
        public List<TranslationUnit> SelectedTranslationUnits { get; set; }
    }
}
