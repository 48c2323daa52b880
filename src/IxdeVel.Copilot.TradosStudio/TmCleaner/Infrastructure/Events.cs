/*
 * Defines the event argument types that carry log messages, progress counts, findings, save
 * outcomes and task state to event handlers. Each constructor turns null strings into empty
 * strings, and every property has a private setter, so the values are fixed once an instance is
 * built. The constructors that take sequences drop null items and copy the rest into a new list,
 * so later changes to the caller's collection do not show through. The save-completed arguments go
 * further and copy each pending change into a new object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerLogEventArgs : EventArgs
    {
        public TmCleanerLogEventArgs(string message)
        {
            // A null message becomes empty, so handlers can read Message without a null check.
            Message = message ?? string.Empty;
        }

        public string Message { get; private set; }
    }

    public sealed class TmCleanerProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Completed and total are stored as given: nothing here keeps Completed within 0..Total or
        /// Total above zero, so a handler computing a percentage must guard against a zero Total
        /// itself.
        /// </summary>
        public TmCleanerProgressEventArgs(string taskName, int completed, int total)
        {
            TaskName = taskName ?? string.Empty;
            Completed = completed;
            Total = total;
        }

        public string TaskName { get; private set; }

        public int Completed { get; private set; }

        public int Total { get; private set; }
    }

    public sealed class TmCleanerFindingEventArgs : EventArgs
    {
        /// <summary>
        /// The finding is stored as given and may be null, unlike the list form below, which
        /// filters nulls out.
        /// </summary>
        public TmCleanerFindingEventArgs(TmCleanerFinding finding)
        {
            Finding = finding;
        }

        public TmCleanerFinding Finding { get; private set; }
    }

    public sealed class TmCleanerFindingsEventArgs : EventArgs
    {
        public TmCleanerFindingsEventArgs(IEnumerable<TmCleanerFinding> findings)
        {
            // A null sequence gives an empty list and null items are dropped; ToList takes a
            // snapshot when the arguments are built, so five findings with two nulls give a
            // Findings count of 3.
            Findings = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).ToList();
        }

        public IReadOnlyList<TmCleanerFinding> Findings { get; private set; }
    }

    public sealed class TmCleanerSaveCompletedEventArgs : EventArgs
    {
        public TmCleanerSaveCompletedEventArgs(
            string tmPath,
            IReadOnlyList<TmCleanerPendingChange> operations,
            string changedBy,
            TmCleanerTmWriteResult result,
            Exception error)
        {
            TmPath = tmPath ?? string.Empty;
            ChangedBy = changedBy ?? string.Empty;
            Result = result;
            Error = error;
            // Operations holds new copies made by ClonePending, while result and error are kept as
            // the same references the caller passed.
            Operations = operations == null
                ? new List<TmCleanerPendingChange>()
                : operations.Where(x => x != null).Select(ClonePending).ToList();
        }

        public string TmPath { get; private set; }

        public string ChangedBy { get; private set; }

        public IReadOnlyList<TmCleanerPendingChange> Operations { get; private set; }

        public TmCleanerTmWriteResult Result { get; private set; }

        public Exception Error { get; private set; }

        /// <summary>
        /// Success depends only on Error, so a null Result with a null Error still reports success.
        /// </summary>
        public bool IsSuccess
        {
            get { return Error == null; }
        }

        /// <summary>
        /// Builds a new pending change field by field, turning each null string into empty and
        /// copying the action, review status and timestamps as they are. A null source yields a
        /// default instance, although the constructor already filters nulls before calling this.
        /// </summary>
        private static TmCleanerPendingChange ClonePending(TmCleanerPendingChange source)
        {
            if (source == null)
            {
                return new TmCleanerPendingChange();
            }

            return new TmCleanerPendingChange
            {
                TuId = source.TuId ?? string.Empty,
                TuGuid = source.TuGuid ?? string.Empty,
                Action = source.Action,
                Source = source.Source ?? string.Empty,
                Target = source.Target ?? string.Empty,
                OriginalSource = source.OriginalSource ?? string.Empty,
                OriginalTarget = source.OriginalTarget ?? string.Empty,
                FieldValuesJson = source.FieldValuesJson ?? string.Empty,
                FindingKey = source.FindingKey ?? string.Empty,
                Reason = source.Reason ?? string.Empty,
                CreatedAtUtc = source.CreatedAtUtc,
                ReviewStatus = source.ReviewStatus,
                ReviewerId = source.ReviewerId ?? string.Empty,
                ReviewedAtUtc = source.ReviewedAtUtc,
                ApprovedBy = source.ApprovedBy ?? string.Empty,
                ApprovedAtUtc = source.ApprovedAtUtc,
                SessionId = source.SessionId ?? string.Empty,
                ReportId = source.ReportId ?? string.Empty
            };
        }
    }

    public sealed class TmCleanerTaskStateEventArgs : EventArgs
    {
        /// <summary>
        /// This shorter overload sets Kind to Unknown and IsPaused to false.
        /// </summary>
        public TmCleanerTaskStateEventArgs(bool isRunning, string taskName, int queuedCount)
            : this(isRunning, taskName, queuedCount, TmCleanerTaskKind.Unknown, false)
        {
        }

        public TmCleanerTaskStateEventArgs(bool isRunning, string taskName, int queuedCount, TmCleanerTaskKind kind, bool isPaused)
        {
            IsRunning = isRunning;
            TaskName = taskName ?? string.Empty;
            QueuedCount = queuedCount;
            Kind = kind;
            IsPaused = isPaused;
        }

        public bool IsRunning { get; private set; }

        public string TaskName { get; private set; }

        public int QueuedCount { get; private set; }

        public TmCleanerTaskKind Kind { get; private set; }

        public bool IsPaused { get; private set; }
    }
}
