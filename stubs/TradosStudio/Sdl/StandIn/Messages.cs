// Stand-in for the Trados Studio host runtime, written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;

namespace Sdl.StandIn
{
    /// <summary>A message a task, processor or verifier reported.</summary>
    public class TaskMessage
    {
        public string FilePath { get; set; }
        public string SegmentId { get; set; }
        public ErrorLevel Level { get; set; }
        public string Origin { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            var where = System.IO.Path.GetFileName(FilePath ?? string.Empty);
            if (!string.IsNullOrEmpty(SegmentId))
            {
                where += (where.Length > 0 ? " " : string.Empty) + "#" + SegmentId;
            }

            return "[" + Level + "] " + Origin + ": " + Message + (where.Length > 0 ? " (" + where + ")" : string.Empty);
        }
    }

    /// <summary>Collects reported messages (and hands each to an optional log).</summary>
    public class MessageCollector : IBilingualContentMessageReporter
    {
        private readonly Action<string> _log;

        public MessageCollector(Action<string> log = null)
        {
            _log = log;
        }

        public string FilePath { get; set; }

        public List<TaskMessage> Messages { get; } = new List<TaskMessage>();

        public void ReportMessage(object source, string origin, ErrorLevel level, string message, TextLocation fromLocation, TextLocation uptoLocation)
        {
            // Only fromLocation is used here, and only to find the id of the segment that holds
            // it; uptoLocation is ignored. Each message goes to Messages and the optional log,
            // whereas Studio shows reported messages in its Messages window.
            Add(origin, level, message, FindSegmentId(fromLocation?.ItemAtLocation));
        }

        public void ReportMessage(object source, string origin, ErrorLevel level, string message, string locationDescription)
        {
            Add(origin, level, message, locationDescription);
        }

        public TaskMessage Add(string origin, ErrorLevel level, string message, string segmentId)
        {
            var entry = new TaskMessage { FilePath = FilePath, SegmentId = segmentId, Level = level, Origin = origin, Message = message };
            Messages.Add(entry);
            _log?.Invoke(entry.ToString());
            return entry;
        }

        private static string FindSegmentId(IAbstractMarkupData item)
        {
            for (var current = item; current != null; current = current.Parent as IAbstractMarkupData)
            {
                if (current is ISegment segment)
                {
                    return segment.Properties?.Id?.Id;
                }
            }

            return null;
        }
    }
}
