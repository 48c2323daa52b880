/*
 * Tracks one cleaning session. A new state gets a fresh 32-hex-digit session id and starts at the
 * SelectTm step, scanning the current page in LocalQaThenLlm mode, with all counts at zero, an
 * empty report path and the update time at UTC now.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerWorkflowState
    {
        public TmCleanerWorkflowState()
        {
            SessionId = Guid.NewGuid().ToString("N");
            TmPath = string.Empty;
            TmDisplayName = string.Empty;
            CurrentStep = TmCleanerWorkflowStep.SelectTm;
            ScanScope = TmCleanerScanScope.CurrentPage;
            ScanMode = TmCleanerScanMode.LocalQaThenLlm;
            LastReportPath = string.Empty;
            // UpdatedAtUtc is set only here; later changes to other properties do not refresh it.
            UpdatedAtUtc = DateTime.UtcNow;
        }

        public string SessionId { get; set; }
        public string TmPath { get; set; }
        public string TmDisplayName { get; set; }
        public TmCleanerWorkflowStep CurrentStep { get; set; }
        public TmCleanerScanScope ScanScope { get; set; }
        public TmCleanerScanMode ScanMode { get; set; }
        public int ScannedTuCount { get; set; }
        public int FindingCount { get; set; }
        public int PendingCount { get; set; }
        public string LastReportPath { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
