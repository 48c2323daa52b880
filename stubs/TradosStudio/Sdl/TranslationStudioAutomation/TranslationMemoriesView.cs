// Stand-in for the Trados Studio host/SDK (Sdl.TranslationStudioAutomation.IntegrationApi.TranslationMemoriesViewController),
// written from the add-in's callers only (TM Cleaner). Studio's Translation Memories view: the units of the open TM, shown
// page by page, with an active row and a row selection. The TM Cleaner panel reads the public members and, by reflection,
// the private field _tmManagementService → ActiveMaintenanceSession (TmLanguageDirectionManagementObject.TranslationMemory,
// CurrentPage, NumberOfTranslationUnitsToDisplay, GetActivePageTranslationUnits(), GoToPage(int), Refresh(),
// private _tmControl → SelectedRows / GetTranslationUnit(int) → MemoryTranslationUnit).
using System;
using System.Collections.Generic;
using System.Linq;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;

namespace Sdl.TranslationStudioAutomation.IntegrationApi
{
    public class TranslationMemoriesViewController
    {
        private readonly TranslationMemoryManagementService _tmManagementService = new TranslationMemoryManagementService();

        /// <summary>Raised when the view's TM, page, active row or selection changes (the host's grid follows it).</summary>
        public event EventHandler Changed;

        /// <summary>The session of the TM open in the view; null when none is open.</summary>
        public TranslationMemoryMaintenanceSession ActiveSession
        {
            get { return _tmManagementService.ActiveMaintenanceSession; }
        }

        /// <summary>Opens a file-based TM in the view (the start program's --tm).</summary>
        public void Open(FileBasedTranslationMemory translationMemory, int pageSize = 50)
        {
            var session = new TranslationMemoryMaintenanceSession(translationMemory, pageSize);
            session.Changed += (s, e) => Changed?.Invoke(this, EventArgs.Empty);
            _tmManagementService.ActiveMaintenanceSession = session;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The unit of the active row, or null.</summary>
        public TranslationUnit GetActiveTranslationUnit()
        {
            return ActiveSession?.ActiveTranslationUnit;
        }

        /// <summary>The units shown on the current page, in row order.</summary>
        public List<TranslationUnit> GetAllTranslationUnitsFromActivePage()
        {
            return ActiveSession == null ? new List<TranslationUnit>() : ActiveSession.GetActivePageTranslationUnits();
        }

        /// <summary>Makes the row (0-based, on the current page) the active and only selected row.</summary>
        public void SelectRow(int rowIndex)
        {
            var session = ActiveSession;
            if (session == null || rowIndex < 0 || rowIndex >= session.GetActivePageTranslationUnits().Count)
            {
                throw new ArgumentOutOfRangeException(nameof(rowIndex));
            }

            session.SetSelection(new[] { rowIndex }, rowIndex);
        }
    }

    internal sealed class TranslationMemoryManagementService
    {
        public TranslationMemoryMaintenanceSession ActiveMaintenanceSession { get; set; }
    }

    /// <summary>The language direction being maintained: which TM the view shows.</summary>
    public sealed class TmLanguageDirectionManagementObject
    {
        internal TmLanguageDirectionManagementObject(FileBasedTranslationMemory translationMemory)
        {
            TranslationMemory = translationMemory;
        }

        public FileBasedTranslationMemory TranslationMemory { get; private set; }
    }

    /// <summary>One row of the view's grid.</summary>
    public sealed class TranslationMemoryRow
    {
        internal TranslationMemoryRow(TranslationUnit unit)
        {
            MemoryTranslationUnit = unit;
        }

        public TranslationUnit MemoryTranslationUnit { get; private set; }
    }

    /// <summary>The view's grid: selected rows are row indexes of the current page.</summary>
    public sealed class TranslationMemoryGridControl
    {
        private readonly TranslationMemoryMaintenanceSession _session;

        internal TranslationMemoryGridControl(TranslationMemoryMaintenanceSession session)
        {
            _session = session;
        }

        internal List<int> Selected { get; set; } = new List<int>();

        public IEnumerable<int> SelectedRows
        {
            get { return Selected.ToList(); }
        }

        public TranslationMemoryRow GetTranslationUnit(int rowHandle)
        {
            var page = _session.GetActivePageTranslationUnits();
            return rowHandle >= 0 && rowHandle < page.Count ? new TranslationMemoryRow(page[rowHandle]) : null;
        }
    }

    /// <summary>The open TM, read page by page from the .sdltm through the TM API.</summary>
    public sealed class TranslationMemoryMaintenanceSession
    {
        private readonly TranslationMemoryGridControl _tmControl;
        private List<TranslationUnit> _units = new List<TranslationUnit>();
        private int _currentPage = 1;
        private int _activeRow = -1;

        internal TranslationMemoryMaintenanceSession(FileBasedTranslationMemory translationMemory, int pageSize)
        {
            TmLanguageDirectionManagementObject = new TmLanguageDirectionManagementObject(translationMemory);
            NumberOfTranslationUnitsToDisplay = Math.Max(1, pageSize);
            _tmControl = new TranslationMemoryGridControl(this);
            Refresh();
        }

        internal event EventHandler Changed;

        public TmLanguageDirectionManagementObject TmLanguageDirectionManagementObject { get; private set; }

        public int NumberOfTranslationUnitsToDisplay { get; private set; }

        /// <summary>1-based page number.</summary>
        public int CurrentPage
        {
            get { return _currentPage; }
            set { GoToPage(value); }
        }

        public int PageCount
        {
            get { return Math.Max(1, (_units.Count + NumberOfTranslationUnitsToDisplay - 1) / NumberOfTranslationUnitsToDisplay); }
        }

        public int ActiveRowIndex
        {
            get { return _activeRow; }
        }

        public IEnumerable<int> SelectedRowIndexes
        {
            get { return _tmControl.SelectedRows; }
        }

        internal TranslationUnit ActiveTranslationUnit
        {
            get
            {
                var page = GetActivePageTranslationUnits();
                return _activeRow >= 0 && _activeRow < page.Count ? page[_activeRow] : null;
            }
        }

        public List<TranslationUnit> GetActivePageTranslationUnits()
        {
            return _units.Skip((_currentPage - 1) * NumberOfTranslationUnitsToDisplay).Take(NumberOfTranslationUnitsToDisplay).ToList();
        }

        /// <summary>Shows the given 1-based page; the first row becomes active, nothing is selected.</summary>
        public void GoToPage(int page)
        {
            if (page < 1 || page > PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }

            _currentPage = page;
            _activeRow = GetActivePageTranslationUnits().Count > 0 ? 0 : -1;
            _tmControl.Selected = new List<int>();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Re-reads every unit from the TM file (after the TM was written to), keeping page and row where possible.</summary>
        public void Refresh()
        {
            var units = new List<TranslationUnit>();
            var direction = TmLanguageDirectionManagementObject.TranslationMemory?.LanguageDirection;
            if (direction != null)
            {
                var iterator = new RegularIterator(200);
                while (true)
                {
                    var batch = direction.GetTranslationUnits(ref iterator);
                    if (batch == null || batch.Length == 0)
                    {
                        break;
                    }

                    units.AddRange(batch);
                }
            }

            _units = units;
            _currentPage = Math.Min(_currentPage, PageCount);
            var rows = GetActivePageTranslationUnits().Count;
            _activeRow = rows == 0 ? -1 : Math.Min(Math.Max(_activeRow, 0), rows - 1);
            _tmControl.Selected = _tmControl.Selected.Where(i => i < rows).ToList();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Sets the selected rows and the active row of the current page (the host's grid clicks end here too).</summary>
        public void SetSelection(IEnumerable<int> selectedRows, int activeRow)
        {
            _tmControl.Selected = (selectedRows ?? Enumerable.Empty<int>()).Distinct().ToList();
            _activeRow = activeRow;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
