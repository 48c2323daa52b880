/*
 * Collects per-file AI QA counts in a process-wide static list and, when the batch ends, writes
 * them out as one project-level HTML report and a matching CSV file. Callers call BeginRun to
 * clear results from any earlier batch, then Add once per processed file, then WriteProjectSummary
 * at the end. A single lock guards the list, so files can be added from several threads.
 * WriteProjectSummary works on a copied snapshot, so later Add calls do not change a report that
 * is being written. The HTML holds project totals and a table sorted by risk, while the CSV keeps
 * the order in which files were added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Lightweight in-memory aggregate for multi-file AI QA batch tasks.
    /// It is only used to generate one project-level summary at the end of the batch task.
    /// </summary>
    public sealed class AIQARunFileSummary
    {
        /// <summary>
        /// Plain data holder in which all counts default to zero and the strings may be null; the
        /// report writers turn null strings into empty cells.
        /// </summary>
        public string FileName { get; set; }
        public string TargetLanguage { get; set; }
        public int TotalSegments { get; set; }
        public int CheckedSegments { get; set; }
        public int IssueCount { get; set; }
        public int SuppressedIssueCount { get; set; }
        public int AutoAppliedCount { get; set; }
        public int CriticalCount { get; set; }
        public int MajorCount { get; set; }
        public int ModerateCount { get; set; }
        public int MinorCount { get; set; }
        public int OtherCount { get; set; }
    }

    public static class AIQARunSummaryStore
    {
        /// <summary>
        /// Single lock guarding Summaries; every read and write of the list goes through it.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Static, so one list is shared by every batch run in the process and results pile up
        /// until BeginRun clears them.
        /// </summary>
        private static readonly List<AIQARunFileSummary> Summaries = new List<AIQARunFileSummary>();

        /// <summary>
        /// Call at the start of a batch; without it, files from a previous run would show up in the
        /// next summary.
        /// </summary>
        public static void BeginRun()
        {
            lock (LockObject)
            {
                Summaries.Clear();
            }
        }

        public static void Add(AIQARunFileSummary summary)
        {
            // Null summaries are dropped rather than stored, so the report builders never meet a
            // null item. Duplicates are not detected: adding the same file twice gives two rows
            // and counts it twice in the totals.
            if (summary == null)
            {
                return;
            }

            lock (LockObject)
            {
                Summaries.Add(summary);
            }
        }

        public static string WriteProjectSummary(string projectName)
        {
            List<AIQARunFileSummary> snapshot;
            lock (LockObject)
            {
                // The list is copied under the lock and the reports are built outside it, so file
                // I/O does not block concurrent Add calls.
                snapshot = Summaries.ToList();
            }

            if (snapshot.Count == 0)
            {
                // With no files recorded nothing is written, and the empty string tells the caller
                // that no report exists.
                return string.Empty;
            }

            string reportDir = AIQAReportManager.GetReportDirectory();
            Directory.CreateDirectory(reportDir);
            // Each run of characters other than letters, digits, dot, underscore and hyphen
            // becomes one underscore, so 'My Proj/A' becomes 'My_Proj_A'; a blank name falls back
            // to 'Project'.
            string safeProject = Regex.Replace(string.IsNullOrWhiteSpace(projectName) ? "Project" : projectName, "[^a-zA-Z0-9._-]+", "_");
            // A local-time stamp to the second keeps file names apart between runs; two runs for
            // the same project within one second produce the same paths, and the later write
            // replaces the earlier files.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string htmlPath = Path.Combine(reportDir, safeProject + "_" + stamp + "_aiqa_project_summary.html");
            string csvPath = Path.Combine(reportDir, safeProject + "_" + stamp + "_aiqa_project_summary.csv");

            // UTF8Encoding(true) writes a byte-order mark. Only the HTML path is returned; the CSV
            // sits beside it with the same name prefix.
            File.WriteAllText(htmlPath, BuildHtml(projectName, snapshot), new UTF8Encoding(true));
            File.WriteAllText(csvPath, BuildCsv(snapshot), new UTF8Encoding(true));
            return htmlPath;
        }

        private static string BuildCsv(List<AIQARunFileSummary> summaries)
        {
            var sb = new StringBuilder();
            // The header column order must match the value array built for each row below.
            sb.AppendLine("FileName,TargetLanguage,TotalSegments,CheckedSegments,IssueCount,SuppressedIssueCount,AutoAppliedCount,Critical,Major,Moderate,Minor,Other");
            foreach (AIQARunFileSummary item in summaries)
            {
                // Text fields are quoted through Csv, while the counts are written as plain
                // integers.
                sb.AppendLine(string.Join(",", new[]
                {
                    Csv(item.FileName), Csv(item.TargetLanguage),
                    item.TotalSegments.ToString(), item.CheckedSegments.ToString(), item.IssueCount.ToString(),
                    item.SuppressedIssueCount.ToString(), item.AutoAppliedCount.ToString(), item.CriticalCount.ToString(),
                    item.MajorCount.ToString(), item.ModerateCount.ToString(), item.MinorCount.ToString(), item.OtherCount.ToString()
                }));
            }
            return sb.ToString();
        }

        private static string BuildHtml(string projectName, List<AIQARunFileSummary> summaries)
        {
            // The totals reuse the file summary type with FileName and TargetLanguage left null;
            // the header line shows only some of these sums.
            var totals = new AIQARunFileSummary
            {
                TotalSegments = summaries.Sum(item => item.TotalSegments),
                CheckedSegments = summaries.Sum(item => item.CheckedSegments),
                IssueCount = summaries.Sum(item => item.IssueCount),
                SuppressedIssueCount = summaries.Sum(item => item.SuppressedIssueCount),
                AutoAppliedCount = summaries.Sum(item => item.AutoAppliedCount),
                CriticalCount = summaries.Sum(item => item.CriticalCount),
                MajorCount = summaries.Sum(item => item.MajorCount),
                ModerateCount = summaries.Sum(item => item.ModerateCount),
                MinorCount = summaries.Sum(item => item.MinorCount),
                OtherCount = summaries.Sum(item => item.OtherCount)
            };

            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html><html><head><meta charset='utf-8'><title>IxdeVel Copilot AI QA Project Summary</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:20px}table{border-collapse:collapse;width:100%}th,td{border:1px solid #ddd;padding:6px}th{background:#f4f4f4}.risk{background:#ffe8cc}.ok{background:#eef8ee}</style></head><body>");
            sb.AppendLine(string.Format("<h1>{0} Project Summary</h1><p>Project: {1} | Files: {2}</p>", "IxdeVel Copilot AI QA", Html(projectName), summaries.Count));
            sb.AppendLine(string.Format("<p>Total={0}; Checked={1}; Issues={2}; Suppressed={3}; Critical={4}; Major={5}; AutoApplied={6}</p>", totals.TotalSegments, totals.CheckedSegments, totals.IssueCount, totals.SuppressedIssueCount, totals.CriticalCount, totals.MajorCount, totals.AutoAppliedCount));
            sb.AppendLine("<table><tr><th>File</th><th>Target</th><th>Total</th><th>Checked</th><th>Issues</th><th>Suppressed</th><th>AutoApplied</th><th>Critical</th><th>Major</th><th>Moderate</th><th>Minor</th><th>Other</th></tr>");

            // Rows sort by critical count and then major count, both descending, then by file name
            // ascending, so the riskiest files come first.
            foreach (AIQARunFileSummary item in summaries.OrderByDescending(x => x.CriticalCount).ThenByDescending(x => x.MajorCount).ThenBy(x => x.FileName))
            {
                // A row is marked 'risk' when it has at least one critical or major issue;
                // moderate, minor and other counts on their own keep it 'ok'.
                string css = item.CriticalCount > 0 || item.MajorCount > 0 ? "risk" : "ok";
                sb.AppendLine(string.Format("<tr class='{0}'><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td><td>{10}</td><td>{11}</td><td>{12}</td></tr>",
                    css, Html(item.FileName), Html(item.TargetLanguage), item.TotalSegments, item.CheckedSegments, item.IssueCount, item.SuppressedIssueCount,
                    item.AutoAppliedCount, item.CriticalCount, item.MajorCount, item.ModerateCount, item.MinorCount, item.OtherCount));
            }

            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        private static string Csv(string text)
        {
            // Every field is quoted, embedded quotes are doubled, and CR and LF become spaces so
            // each record stays on one line; for example a"b becomes "a""b".
            return "\"" + (text ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        private static string Html(string text)
        {
            // File and project names are HTML-encoded before they go into the markup, and null
            // becomes an empty string.
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }
    }
}
