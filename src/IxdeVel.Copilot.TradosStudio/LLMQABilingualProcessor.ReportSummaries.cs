/*
 * Builds the summary parts of the QA report from the `_issues` list and run counters:
 * repeated-issue groups, terminology violations, a JSON report of the whole run, and HTML tables
 * for delivery risk, repeated issues and terminology. One grouping routine feeds both the
 * repeated-issue summaries and the repeated-group count. It keys each non-null issue by normalized
 * type, severity, source, evidence and explanation. `BuildJsonReport` computes the summary lists
 * once and places them next to the settings, counters and per-issue details held in instance
 * fields. The HTML builders take summary objects as parameters and escape every text value they
 * write. Nothing is cached, so each call recomputes from the issue list as it stands at that
 * moment.
 */
using Sdl.FileTypeSupport.Framework.BilingualApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        #region Report summaries

        /// <summary>
        /// Keeps at most 20 groups, largest first, with ties ordered by the severity rank of each
        /// group's first issue. Every text field comes from that first issue, and evidence and
        /// explanation are cut to 220 characters. `SampleSegments` lists up to 10 distinct
        /// non-blank segment ids. For example, a group of three issues in segments 4, 4 and 9 gives
        /// Count 3 and "4, 9".
        /// </summary>
        private List<RepeatedIssueSummary> BuildRepeatedIssueSummaries()
        {
            return BuildRepeatedIssueGroups()
                .OrderByDescending(group => group.Count())
                .ThenBy(group => SeverityRank(group.First().Severity))
                .Take(20)
                .Select(group =>
                {
                    var first = group.First();
                    return new RepeatedIssueSummary
                    {
                        IssueType = NormalizeIssueType(first.IssueType),
                        Severity = NormalizeSeverity(first.Severity),
                        RuleSource = string.IsNullOrWhiteSpace(first.RuleSource) ? "Other" : first.RuleSource,
                        Evidence = Truncate(first.Evidence, 220),
                        Explanation = Truncate(first.Explanation, 220),
                        Count = group.Count(),
                        SampleSegments = string.Join(", ", group.Select(issue => issue.SegmentId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Take(10))
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Counts every repeated group, not just the 20 the summaries keep. It rebuilds the whole
        /// grouping on each call.
        /// </summary>
        private int BuildRepeatedIssueGroupCount()
        {
            return BuildRepeatedIssueGroups().Count;
        }

        /// <summary>
        /// The key joins five normalized fields with "\|" and is compared ignoring case, so issues
        /// that differ only in letter case, spacing or text after 140 characters merge. Only groups
        /// with more than one issue survive. For example, "Missing  tag" and "missing tag" with
        /// equal other fields make one group of 2.
        /// </summary>
        private List<IGrouping<string, QaIssue>> BuildRepeatedIssueGroups()
        {
            return _issues
                .Where(issue => issue != null)
                .GroupBy(issue => string.Join("|",
                        NormalizeIssueType(issue.IssueType),
                        NormalizeSeverity(issue.Severity),
                        string.IsNullOrWhiteSpace(issue.RuleSource) ? "Other" : issue.RuleSource,
                        NormalizeRepeatedIssueText(issue.Evidence),
                        NormalizeRepeatedIssueText(issue.Explanation)),
                    StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1)
                .ToList();
        }

        /// <summary>
        /// `IsTerminologyIssue` also removes null entries. Issues are ordered by severity rank,
        /// then by segment sort key, and only the first 80 are kept. Tag markers are stripped from
        /// the target before every text field is cut to 260 characters.
        /// </summary>
        private List<TerminologyViolationSummary> BuildTerminologyViolations()
        {
            return _issues
                .Where(IsTerminologyIssue)
                .OrderBy(issue => SeverityRank(issue.Severity))
                .ThenBy(issue => ParseSegmentSortKey(issue.SegmentId))
                .Take(80)
                .Select(issue => new TerminologyViolationSummary
                {
                    SegmentId = issue.SegmentId,
                    Severity = NormalizeSeverity(issue.Severity),
                    RuleSource = string.IsNullOrWhiteSpace(issue.RuleSource) ? "Other" : issue.RuleSource,
                    Evidence = Truncate(issue.Evidence, 260),
                    TargetPreview = Truncate(RemoveTagMarkers(issue.Target), 260),
                    Explanation = Truncate(issue.Explanation, 260)
                })
                .ToList();
        }

        /// <summary>
        /// Null issues never count, so callers can filter raw lists with this method.
        /// </summary>
        private static bool IsTerminologyIssue(QaIssue issue)
        {
            if (issue == null)
            {
                return false;
            }

            if (string.Equals(issue.IssueType, "Terminology", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A null source is treated as empty and fails the check. Any source containing "Term"
            // in any case matches, for example "TermBase", even when the type is something else.
            return (issue.RuleSource ?? string.Empty).IndexOf("Term", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Produces the text part of the grouping key, so changing it changes which issues count as
        /// repeats.
        /// </summary>
        private static string NormalizeRepeatedIssueText(string text)
        {
            // Null becomes empty, each run of whitespace including newlines becomes one space, and
            // the result is trimmed and lowercased. For example, "  Wrong\n\nNumber " becomes
            // "wrong number".
            var value = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim().ToLowerInvariant();
            // The 140-character cap lets long texts that differ only near their ends still group
            // together.
            if (value.Length > 140)
            {
                return value.Substring(0, 140);
            }

            return value;
        }

        private string BuildJsonReport()
        {
            // Without the raised limit, the serializer's default maximum length would reject large
            // reports with many issues.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The three summaries are computed once here. Their local variable names become the
            // JSON property names through the shorthand members below, so renaming these locals
            // changes the report keys.
            var deliveryRisk = BuildDeliveryRiskSummary();
            var repeatedIssues = BuildRepeatedIssueSummaries();
            var terminologyViolations = BuildTerminologyViolations();
            // Property names of this anonymous object are the JSON keys, so renaming one changes
            // the report format. `generatedAt` is local time in round-trip format. `llmIssueCount`
            // counts only issues whose source equals "LLM" ignoring case.
            var report = new
            {
                projectId = _projectId,
                projectName = _projectName,
                fileName = _fileName,
                targetLanguage = _targetLanguage,
                generatedAt = DateTime.Now.ToString("o"),
                totalSegments = _totalSegmentCount,
                qaSegments = _pendingSegments.Count,
                issueCount = _issues.Count,
                suppressedFalsePositiveCount = _suppressedIssueCount,
                autoFixedIssueCount = _issues.Count(i => i.AutoApplied),
                runRuleChecks = _qaSettings.RunRuleChecks,
                runLlmChecks = _qaSettings.RunLlmChecks,
                preferNativeVerificationForOverlappingChecks = _qaSettings.PreferNativeVerificationForOverlappingChecks,
                workflowMode = CurrentWorkflowMode(),
                assessmentLanguageMode = _qaSettings.AssessmentLanguageMode,
                preferredAssessmentLanguage = _qaSettings.CustomAssessmentLanguageInstruction,
                batchSize = _qaSettings.BatchSize,
                maxParallelLlmRequests = _qaSettings.MaxParallelLlmRequests,
                enableAiReviewOfRuleIssues = _qaSettings.EnableAiReviewOfRuleIssues,
                llmCandidateSegments = _llmCandidateCount,
                estimatedLlmRequests = _estimatedLlmRequestCount,
                llmIssueCount = _issues.Count(i => string.Equals(i.RuleSource, "LLM", StringComparison.OrdinalIgnoreCase)),
                llmErrors = _llmErrorCount,
                llmTimeoutErrors = _llmTimeoutErrorCount,
                packageTier = _featurePolicy.DisplayTier,
                packagePolicy = _featurePolicy.BuildPolicySummary(),
                skippedFeaturePolicyCount = _skippedFeaturePolicyCount,
                skippedLlmCandidatePolicyCount = _skippedLlmCandidatePolicyCount,
                skippedSourceEqualsTargetCount = _skippedSourceEqualsTargetCount,
                ruleAiReviewBatchCount = _ruleAiReviewBatchCount,
                skippedSegments = new
                {
                    locked = _skippedLockedCount,
                    confirmed = _skippedStatusCount,
                    match100OrAbove = _skippedMatchCount,
                    sourceEqualsTarget = _skippedSourceEqualsTargetCount,
                    featurePolicy = _skippedFeaturePolicyCount,
                    llmCandidatePolicy = _skippedLlmCandidatePolicyCount
                },
                selectedProjectTemplate = _qaSettings.SelectedProjectTemplate,
                severityCounts = BuildSeverityCounts(),
                issueTypeCounts = BuildIssueTypeCounts(),
                sourceCounts = BuildSourceCounts(),
                deliveryRisk,
                repeatedIssues,
                terminologyViolations,
                tokenUsage = new
                {
                    promptTokens = _totalPromptTokens,
                    cachedPromptTokens = _totalPromptCacheHitTokens,
                    completionTokens = _totalCompletionTokens
                },
                issues = OrderedReportIssues().Select(i =>
                {
                    // Visual data is built once per issue and then read for six text fields and
                    // the locator summary. Issues appear in the order `OrderedReportIssues`
                    // returns.
                    var visuals = BuildIssueVisualData(i);
                    return new
                {
                    fileName = i.FileName,
                    segmentId = i.SegmentId,
                    severity = i.Severity,
                    issueType = i.IssueType,
                    confidence = i.Confidence,
                    source = i.RuleSource,
                    aiReviewStatus = i.AiReviewStatus,
                    aiReviewSeverity = i.AiReviewSeverity,
                    aiReviewExplanation = i.AiReviewExplanation,
                    aiReviewSuggestedTarget = i.AiReviewSuggestedTarget,
                    autoApplied = i.AutoApplied,
                    skipReason = i.SkipReason,
                    sourceText = visuals.SourceText,
                    targetText = visuals.TargetText,
                    suggestedText = visuals.SuggestedText,
                    sourceFocusText = visuals.SourceFocusText,
                    targetFocusText = visuals.TargetFocusText,
                    suggestedFocusText = visuals.SuggestedFocusText,
                    locatorSummary = visuals.LocatorSummary,
                    evidence = i.Evidence,
                    explanation = i.Explanation
                };
                }).ToList()
            };

            // The result is one JSON string for the whole report, with nested objects for skipped
            // segments, token usage and each issue.
            return serializer.Serialize(report);
        }

        /// <summary>
        /// Renders one table row for the whole run, with text fields escaped and the five counts
        /// written as plain integers.
        /// </summary>
        private static string BuildDeliveryRiskHtml(DeliveryRiskSummary risk)
        {
            // A null summary yields an empty string, so the section vanishes, unlike the other two
            // sections, which print a placeholder.
            if (risk == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.AppendLine("<h2>Delivery Risk Summary</h2>");
            sb.AppendLine("<table><tr><th>Risk Level</th><th>Recommendation</th><th>Critical</th><th>Major</th><th>Terminology</th><th>Repeated Groups</th><th>Model Errors</th></tr>");
            sb.AppendLine(string.Format(
                "<tr><td><strong>{0}</strong></td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td></tr>",
                Html(risk.RiskLevel),
                Html(risk.Recommendation),
                risk.CriticalCount,
                risk.MajorCount,
                risk.TerminologyViolationCount,
                risk.RepeatedIssueGroupCount,
                risk.ModelErrorCount));
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        private static string BuildRepeatedIssuesHtml(List<RepeatedIssueSummary> repeatedIssues)
        {
            // A null or empty list still prints the heading with a muted note, so the section is
            // always present.
            if (repeatedIssues == null || repeatedIssues.Count == 0)
            {
                return "<h2>Repeated Issues</h2><p class='muted'>No repeated issue pattern detected.</p>";
            }

            var sb = new StringBuilder();
            sb.AppendLine("<h2>Repeated Issues</h2>");
            sb.AppendLine("<table><tr><th>Count</th><th>Severity</th><th>Issue Type</th><th>Source</th><th>Sample Segments</th><th>Evidence / Explanation</th></tr>");
            foreach (var issue in repeatedIssues)
            {
                // The severity, attribute-escaped, becomes the row's class value. Evidence and
                // explanation share one cell, with the explanation in a muted span below.
                sb.AppendLine(string.Format(
                    "<tr class='{0}'><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}<br><span class='muted'>{7}</span></td></tr>",
                    HtmlAttr(issue.Severity),
                    issue.Count,
                    Html(issue.Severity),
                    Html(issue.IssueType),
                    Html(issue.RuleSource),
                    Html(issue.SampleSegments),
                    Html(issue.Evidence),
                    Html(issue.Explanation)));
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        private static string BuildTerminologyViolationsHtml(List<TerminologyViolationSummary> terminologyViolations)
        {
            // Like the repeated-issue table, a null or empty list prints the heading with a muted
            // placeholder.
            if (terminologyViolations == null || terminologyViolations.Count == 0)
            {
                return "<h2>Terminology Violations</h2><p class='muted'>No terminology violation detected.</p>";
            }

            var sb = new StringBuilder();
            sb.AppendLine("<h2>Terminology Violations</h2>");
            sb.AppendLine("<table><tr><th>Segment</th><th>Severity</th><th>Source</th><th>Evidence</th><th>Target Preview</th><th>Explanation</th></tr>");
            foreach (var issue in terminologyViolations)
            {
                // The row is built by concatenation rather than a format string. Every field
                // passes through `Html` and the class through `HtmlAttr`, matching the escaping of
                // the repeated-issue rows.
                sb.AppendLine("<tr class='" + HtmlAttr(issue.Severity) + "'>" +
                    "<td>" + Html(issue.SegmentId) + "</td>" +
                    "<td>" + Html(issue.Severity) + "</td>" +
                    "<td>" + Html(issue.RuleSource) + "</td>" +
                    "<td>" + Html(issue.Evidence) + "</td>" +
                    "<td>" + Html(issue.TargetPreview) + "</td>" +
                    "<td>" + Html(issue.Explanation) + "</td>" +
                    "</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        #endregion

    }
}
