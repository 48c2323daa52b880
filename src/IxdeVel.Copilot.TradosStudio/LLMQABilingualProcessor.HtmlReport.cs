/*
 * Turns the issues and counters gathered by the processor into one self-contained HTML QA report.
 * BuildHtmlReport writes a header and a settings table, then two switchable sections: a PM view
 * with summaries and count tables, and a Linguist view with one table row per issue. The small
 * helpers build each cell and the row's data attributes. The embedded script reads those
 * attributes to filter rows and to remember "Reviewed" checkboxes in browser localStorage.
 * AiReviewRank, SeverityRank and the segment-number parse set the order of the issue rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Writes the page top to bottom in one StringBuilder and reads _issues and the processor's
        /// counters without changing them. The script goes in last, after both sections, because it
        /// looks up the tabs, toolbar and issue rows when it runs and needs them to be in the page
        /// already.
        /// </summary>
        private string BuildHtmlReport()
        {
            StringBuilder html = new StringBuilder();
            // The three summaries are built before any output, so each is computed once and then
            // written into the PM view.
            DeliveryRiskSummary riskSummary = BuildDeliveryRiskSummary();
            List<RepeatedIssueSummary> repeatedIssueSummaries = BuildRepeatedIssueSummaries();
            List<TerminologyViolationSummary> terminologyViolations = BuildTerminologyViolations();

            html.AppendLine("<!doctype html><html><head><meta charset='utf-8'><title>IxdeVel Copilot AI QA Report</title>");
            html.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:18px;color:#1f2328;background:#fff}table{border-collapse:collapse;width:100%;margin-bottom:16px}th,td{border:1px solid #d0d7de;padding:7px;vertical-align:top;text-align:left;white-space:pre-wrap;word-break:break-word}th{background:#f6f8fa;font-weight:600;position:sticky;top:0;z-index:1}.Critical,.critical{background:#ffd6d6}.Major,.major{background:#ffe8cc}.Moderate,.moderate{background:#fff7cc}.Minor,.minor{background:#eef6ff}.review-row-false td{box-shadow:inset 5px 0 #0969da}.review-row-human td{box-shadow:inset 5px 0 #d4a72c}.review-row-valid td{box-shadow:inset 5px 0 #1a7f37}.meta td:first-child{width:220px;font-weight:600;background:#fafafa}.view-tabs{position:sticky;top:0;z-index:4;background:#fff;border:1px solid #d0d7de;border-radius:6px;padding:8px;margin:16px 0;display:flex;gap:8px}.view-tabs button{height:30px;border:1px solid #d0d7de;border-radius:4px;background:#f6f8fa;padding:0 12px;cursor:pointer}.view-tabs button.active{background:#0969da;border-color:#0969da;color:#fff}.view-section.hidden{display:none}.toolbar{position:sticky;top:48px;z-index:3;background:#fff;border:1px solid #d0d7de;border-radius:6px;padding:10px;margin:16px 0;box-shadow:0 1px 2px rgba(31,35,40,.08)}.toolbar-row{display:flex;gap:8px;align-items:center;flex-wrap:wrap}.toolbar label{font-size:12px;color:#57606a}.toolbar select,.toolbar input.search{height:28px;border:1px solid #d0d7de;border-radius:4px;padding:3px 7px;background:#fff}.toolbar input.search{width:360px}.toolbar button{height:28px;border:1px solid #d0d7de;border-radius:4px;background:#f6f8fa;padding:0 10px}.toolbar-note{margin-top:6px;color:#667085;font-size:12px}.inline-check{display:flex;align-items:center;gap:4px}.count{font-weight:600;color:#24292f}.done-toggle{display:block;margin-top:8px;font-size:12px;color:#57606a}.done{opacity:.55}.done td{background:#f6f8fa!important}.issues-wrap{overflow-x:auto}.issues{min-width:1900px;table-layout:fixed}.issues th{font-size:12px}.risk{min-width:125px}.segment-id{font-weight:600;text-align:center}.segbox{border-left:4px solid #8c959f;background:#f6f8fa;padding:6px;margin:0;min-width:220px}.segbox.source{border-left-color:#57606a}.segbox.target{border-left-color:#cf222e;background:#fff8f8}.segbox.suggestion{border-left-color:#1a7f37;background:#f6fff6}.seglabel{font-size:11px;text-transform:uppercase;color:#57606a;margin-bottom:4px;font-weight:700}.segtext{line-height:1.5}.hl{background:#ffb3b3;color:#7a0b0b;border:1px solid #f04438;border-bottom:2px solid #cf222e;border-radius:3px;padding:0 2px;font-weight:700}.muted{color:#667085}.empty{color:#98a2b3;font-style:italic}.badge{display:inline-block;border:1px solid #d0d7de;background:#f6f8fa;border-radius:999px;padding:1px 7px;margin:2px 3px 2px 0;font-size:12px;line-height:18px}.badge-source-llm{background:#f0f7ff;border-color:#8cbee8;color:#0550ae}.badge-source-rule{background:#fff8c5;border-color:#d4a72c;color:#7d4e00}.badge-source-termbase{background:#dafbe1;border-color:#6bc46d;color:#116329}.badge-auto{background:#ffebe9;border-color:#ff8182;color:#cf222e}.review-valid{background:#dafbe1;border-color:#6bc46d;color:#116329}.review-human{background:#fff8c5;border-color:#d4a72c;color:#7d4e00;font-weight:700}.review-false{background:#ddf4ff;border-color:#54aeef;color:#0969da}.review-cell{min-width:280px;line-height:1.45}.detail{min-width:320px}.locator{margin-top:7px;color:#57606a;font-size:12px}.explanation{margin-bottom:6px}</style></head><body>");
            html.AppendLine("<h1>IxdeVel Copilot AI QA Report</h1><p>Project: " + Html(_projectName) + " | File: " + Html(_fileName) + " | Target: " + Html(_targetLanguage) + "</p>");
            // "Checked" is the number of pending segments, not of issues. "Auto applied" counts
            // the issues whose AutoApplied flag is set, so it is always at most the Issues figure.
            html.AppendLine(string.Format("<p>Total segments: {0}; Checked: {1}; Issues: {2}; Suppressed: {3}; Model batches: {4}; Model errors: {5} (timeouts {6}); Auto applied: {7}</p>",
                _totalSegmentCount,
                _pendingSegments.Count,
                _issues.Count,
                _suppressedIssueCount,
                _llmBatchCount,
                _llmErrorCount,
                _llmTimeoutErrorCount,
                _issues.Count(i => i.AutoApplied)));

            html.AppendLine("<table class='meta'>");
            html.AppendLine("<tr><td>Template</td><td>" + Html(_qaSettings.SelectedProjectTemplate) + "</td></tr>");
            html.AppendLine("<tr><td>Rule QA</td><td>" + (_qaSettings.RunRuleChecks ? "Enabled" : "Disabled") + "</td></tr>");
            html.AppendLine("<tr><td>LLM QA</td><td>" + (_qaSettings.RunLlmChecks ? "Enabled" : "Disabled") + "</td></tr>");
            html.AppendLine("<tr><td>Workflow</td><td>" + Html(CurrentWorkflowMode()) + "</td></tr>");
            html.AppendLine("<tr><td>Assessment Language</td><td>" + Html(BuildAssessmentLanguageDisplay()) + "</td></tr>");
            html.AppendLine(string.Format("<tr><td>Prefer Native Verification</td><td>{0}</td></tr>", _qaSettings.PreferNativeVerificationForOverlappingChecks));
            html.AppendLine(string.Format("<tr><td>LLM candidates / estimated requests</td><td>{0} / {1} (batch size {2}, parallel {3})</td></tr>", _llmCandidateCount, _estimatedLlmRequestCount, _qaSettings.BatchSize, _qaSettings.MaxParallelLlmRequests));
            // Direct LLM findings are the issues whose RuleSource equals "LLM" in any letter case;
            // findings that rules raised and AI later reviewed are not counted here.
            html.AppendLine(string.Format("<tr><td>Direct LLM findings / model errors</td><td>{0} / {1} (timeouts {2})</td></tr>", _issues.Count(i => string.Equals(i.RuleSource, "LLM", StringComparison.OrdinalIgnoreCase)), _llmErrorCount, _llmTimeoutErrorCount));
            html.AppendLine(string.Format("<tr><td>Rule AI review batches</td><td>{0}</td></tr>", _ruleAiReviewBatchCount));
            html.AppendLine("<tr><td>Feature Tier</td><td>" + Html(_featurePolicy.DisplayTier) + " | " + Html(_featurePolicy.BuildPolicySummary()) + "</td></tr>");
            // The five counts are joined by slashes in the same order as the label, for example
            // "3/0/12/1/0".
            html.AppendLine(string.Format("<tr><td>Skipped locked/status/match/source=target/policy</td><td>{0}/{1}/{2}/{3}/{4}</td></tr>",
                _skippedLockedCount,
                _skippedStatusCount,
                _skippedMatchCount,
                _skippedSourceEqualsTargetCount,
                _skippedFeaturePolicyCount));
            html.AppendLine("</table>");

            html.AppendLine(BuildReportViewTabs());

            // The PM view has no 'hidden' class, so it shows until the script runs; after that,
            // setView shows whichever view was saved for this file path.
            html.AppendLine("<section id='pmView' class='view-section'>");
            html.AppendLine(BuildDeliveryRiskHtml(riskSummary));
            html.AppendLine(BuildRepeatedIssuesHtml(repeatedIssueSummaries));
            html.AppendLine(BuildTerminologyViolationsHtml(terminologyViolations));

            html.AppendLine("<h2>Dashboard</h2>");
            html.AppendLine("<table><tr><th>Severity</th><th>Count</th></tr>");
            foreach (KeyValuePair<string, int> severityPair in BuildSeverityCounts())
            {
                // The severity name is used both as the row class and as the text, so names such
                // as Critical or Major pick up the matching background colour from the stylesheet.
                html.AppendLine(string.Format("<tr class='{0}'><td>{1}</td><td>{2}</td></tr>",
                    Html(severityPair.Key),
                    Html(severityPair.Key),
                    severityPair.Value));
            }
            html.AppendLine("</table>");

            html.AppendLine("<table><tr><th>Issue Type</th><th>Count</th></tr>");
            // Rows are sorted by count, highest first, and ties by name; two issue types with 3
            // each appear in alphabetical order.
            foreach (KeyValuePair<string, int> issuePair in BuildIssueTypeCounts().OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key))
            {
                html.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td></tr>", Html(issuePair.Key), issuePair.Value));
            }
            html.AppendLine("</table>");

            html.AppendLine("<table><tr><th>Source</th><th>Count</th></tr>");
            foreach (KeyValuePair<string, int> sourcePair in BuildSourceCounts().OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key))
            {
                html.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td></tr>", Html(sourcePair.Key), sourcePair.Value));
            }
            html.AppendLine("</table>");

            html.AppendLine("<table><tr><th>AI Review Status</th><th>Count</th></tr>");
            // Issues with a blank AI review status are left out of this table. Groups are ordered
            // valid, needsHumanReview, other statuses, then likelyFalsePositive, with ties broken
            // by the status text.
            foreach (IGrouping<string, QaIssue> reviewGroup in _issues
                .Where(issue => !string.IsNullOrWhiteSpace(issue.AiReviewStatus))
                .GroupBy(issue => issue.AiReviewStatus)
                .OrderBy(pair => AiReviewRank(pair.Key))
                .ThenBy(pair => pair.Key))
            {
                html.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td></tr>", BuildAiReviewStatusBadge(reviewGroup.Key), reviewGroup.Count()));
            }
            html.AppendLine("</table>");
            html.AppendLine("</section>");

            html.AppendLine("<section id='linguistView' class='view-section hidden'>");
            html.AppendLine(BuildHtmlReportToolbar());
            // The seven col widths line up with the seven header cells. With the fixed table
            // layout these widths are used as given, and the wrapper scrolls sideways when the
            // table is wider than the window.
            html.AppendLine("<div class='issues-wrap'><table class='issues'><colgroup><col style='width:170px'><col style='width:72px'><col style='width:360px'><col style='width:430px'><col style='width:330px'><col style='width:300px'><col style='width:360px'></colgroup><tr><th>Risk</th><th>Segment</th><th>Source</th><th>Target</th><th>Suggestion</th><th>AI Review</th><th>Details</th></tr>");
            // Rows follow OrderedReportIssues, so the most reliable findings come first and likely
            // false positives come last.
            foreach (QaIssue issue in OrderedReportIssues())
            {
                IssueVisualData visual = BuildIssueVisualData(issue);
                string sourceBox = BuildSegmentBoxHtml("Source", visual.SourceHtml, "source");
                string targetBox = BuildSegmentBoxHtml("Target", visual.TargetHtml, "target");
                string suggestionBox = BuildSegmentBoxHtml("Suggestion", visual.SuggestedHtml, "suggestion");
                // The script depends on these attributes. data-issue-key is the localStorage key
                // for the checkbox. data-severity, data-review and data-source must equal the
                // toolbar's select values exactly. data-text is the lowercase text the search box
                // looks in.
                html.AppendLine("<tr class='" + BuildIssueRowClass(issue) + " issue-row' data-issue-key='" + HtmlAttrValue(BuildIssueStorageKey(issue)) + "' data-severity='" + HtmlAttrValue(issue.Severity) + "' data-review='" + HtmlAttrValue(GetReportReviewStatus(issue)) + "' data-source='" + HtmlAttrValue(issue.RuleSource) + "' data-segment='" + HtmlAttrValue(issue.SegmentId) + "' data-text='" + HtmlAttrValue(BuildIssueSearchText(issue, visual)) + "'><td class='risk'>" + BuildRiskHtml(issue) + "</td><td class='segment-id'>" + Html(issue.SegmentId) + "</td><td>" + sourceBox + "</td><td>" + targetBox + "</td><td>" + suggestionBox + "</td><td class='review-cell'>" + BuildAiReviewHtml(issue) + "</td><td class='detail'><div class='explanation'>" + Html(issue.Explanation) + "</div><small class='muted'>" + Html(issue.Evidence) + "</small><div class='locator'>" + Html(L("Locator: ", "定位: ")) + Html(visual.LocatorSummary) + "</div></td></tr>");
            }
            html.AppendLine("</table></div>");
            html.AppendLine("</section>");
            html.AppendLine(BuildHtmlReportScript());

            html.AppendLine("</body></html>");
            return html.ToString();
        }

        /// <summary>
        /// The label is escaped, but innerHtml is inserted as it is, because it already carries
        /// highlight markup from the visual data.
        /// </summary>
        private static string BuildSegmentBoxHtml(string label, string innerHtml, string cssClass)
        {
            return "<div class='segbox " + HtmlAttr(cssClass) + "'><div class='seglabel'>" +
                Html(label) + "</div><div class='segtext'>" + innerHtml + "</div></div>";
        }

        private static string BuildReportViewTabs()
        {
            return "<div class='view-tabs'><button type='button' class='view-tab active' data-view='pmView'>" + Html(L("PM View", "PM 视图")) + "</button><button type='button' class='view-tab' data-view='linguistView'>" + Html(L("Linguist View", "译员视图")) + "</button></div>";
        }

        /// <summary>
        /// Sort keys, in order: AI review rank, then severity rank, then segment number, then the
        /// segment id as a string. The last key orders ids that are not numbers among themselves.
        /// </summary>
        private IEnumerable<QaIssue> OrderedReportIssues()
        {
            return _issues.OrderBy(i => AiReviewRank(i.AiReviewStatus))
                .ThenBy(i => SeverityRank(i.Severity))
                .ThenBy(i => ParseSegmentSortKey(i.SegmentId))
                .ThenBy(i => i.SegmentId);
        }

        private static int ParseSegmentSortKey(string segmentId)
        {
            int value;
            // An id that is null or not a number, such as "12a", becomes int.MaxValue, so it sorts
            // after every numeric id.
            return int.TryParse(segmentId ?? "", out value) ? value : int.MaxValue;
        }

        private static string BuildIssueStorageKey(QaIssue issue)
        {
            // The six fields are joined with "|", and a null issue or field becomes an empty part.
            // Issues that match in all six fields share one stored reviewed flag. If a field such
            // as Evidence changes between runs, the key changes and the earlier checkbox state is
            // no longer found.
            return string.Join("|", new string[] {
                issue?.FileName ?? "",
                issue?.SegmentId ?? "",
                issue?.Severity ?? "",
                issue?.IssueType ?? "",
                issue?.RuleSource ?? "",
                issue?.Evidence ?? ""
            });
        }

        private static string BuildIssueSearchText(QaIssue issue, IssueVisualData visual)
        {
            // string.Join treats null entries as empty strings. The result is lowercased here, and
            // the script lowercases the query, so searching is case-insensitive on both sides.
            return string.Join(" ", new string[] {
                issue?.SegmentId,
                issue?.Severity,
                issue?.IssueType,
                issue?.RuleSource,
                issue?.AiReviewStatus,
                issue?.AiReviewSeverity,
                visual?.SourceText,
                visual?.TargetText,
                visual?.SuggestedText,
                issue?.Evidence,
                issue?.Explanation,
                issue?.AiReviewExplanation
            }).ToLowerInvariant();
        }

        private static string GetReportReviewStatus(QaIssue issue)
        {
            // A blank status is written as "notReviewed" so that it matches that value in the
            // toolbar's AI Review filter.
            return !string.IsNullOrWhiteSpace(issue?.AiReviewStatus) ? NormalizeAiReviewStatus(issue.AiReviewStatus) : "notReviewed";
        }

        private static string BuildHtmlReportToolbar()
        {
            // The script finds these controls by id: qaSearch, qaSeverity, qaReview, qaSource,
            // qaHideDone, qaClearDone and qaVisibleCount. Severity and Source options have no
            // value attribute, so their text is what gets compared to the row attributes. A row
            // whose severity is "critical" in lower case would not match the "Critical" option.
            return "<div class='toolbar'><div class='toolbar-row'>" +
                "<input id='qaSearch' class='search' type='search' placeholder='" + HtmlAttrValue(L("Search segments, source, target, evidence, or explanation.", "搜索句段、源文、译文、证据或说明")) + "'>" +
                "<label>" + Html(L("Severity", "严重性")) + " <select id='qaSeverity'><option value=''>" + Html(L("All", "全部")) + "</option><option>Critical</option><option>Major</option><option>Moderate</option><option>Minor</option><option>Other</option></select></label>" +
                "<label>" + Html(L("AI Review", "AI 复核")) + " <select id='qaReview'><option value=''>" + Html(L("All", "全部")) + "</option><option value='valid'>valid</option><option value='needsHumanReview'>needsHumanReview</option><option value='notReviewed'>notReviewed</option><option value='likelyFalsePositive'>likelyFalsePositive</option></select></label>" +
                "<label>" + Html(L("Source", "来源")) + " <select id='qaSource'><option value=''>" + Html(L("All", "全部")) + "</option><option>Rule</option><option>LLM</option><option>Termbase</option><option>Checklist</option><option>TerminologyPolicy</option><option>Consistency</option><option>Other</option></select></label>" +
                "<label class='inline-check'><input id='qaHideDone' type='checkbox'> " + Html(L("Hide reviewed", "隐藏已复核")) + "</label>" +
                "<button id='qaClearDone' type='button'>" + Html(L("Clear reviewed", "清除勾选")) + "</button>" +
                "<span id='qaVisibleCount' class='count'></span></div>" +
                "<div class='toolbar-note'>" + Html(L("Reviewed selections are stored in local browser localStorage, keyed by the current HTML file path; they are not written back to the bilingual file.", "复核勾选保存在本机浏览器 localStorage，按当前 HTML 文件路径区分；不会写回双语文件。")) + "</div></div>";
        }

        private static string BuildHtmlReportScript()
        {
            // Reviewed flags are stored under a key built from location.pathname, so two copies of
            // the report at different paths keep separate state. The chosen view is stored under
            // its own key. If the stored JSON cannot be parsed, the state starts empty. apply()
            // shows a row only when every active filter passes, then updates the "visible / total"
            // count. Every control change calls it again, and the page calls it once at load.
            return "<script>(function(){var key='eci-aiqa-review:'+location.pathname;var rows=[].slice.call(document.querySelectorAll('tr.issue-row'));var state={};try{state=JSON.parse(localStorage.getItem(key)||'{}')||{};}catch(e){state={};}function $(id){return document.getElementById(id);}function norm(v){return (v||'').toLowerCase();}function setView(id){[].slice.call(document.querySelectorAll('.view-section')).forEach(function(s){s.classList.toggle('hidden',s.id!==id);});[].slice.call(document.querySelectorAll('.view-tab')).forEach(function(b){b.classList.toggle('active',b.getAttribute('data-view')===id);});try{localStorage.setItem('eci-aiqa-view:'+location.pathname,id);}catch(e){}}[].slice.call(document.querySelectorAll('.view-tab')).forEach(function(b){b.addEventListener('click',function(){setView(b.getAttribute('data-view'));});});var savedView='';try{savedView=localStorage.getItem('eci-aiqa-view:'+location.pathname)||'';}catch(e){};setView(savedView||'pmView');rows.forEach(function(row){var box=row.querySelector('input.issue-done');var id=row.getAttribute('data-issue-key')||'';if(box){box.checked=!!state[id];box.addEventListener('change',function(){if(box.checked){state[id]=true;row.classList.add('done');}else{delete state[id];row.classList.remove('done');}localStorage.setItem(key,JSON.stringify(state));apply();});}if(state[id])row.classList.add('done');});function apply(){var q=norm($('qaSearch')&&$('qaSearch').value);var sev=$('qaSeverity')&&$('qaSeverity').value;var review=$('qaReview')&&$('qaReview').value;var source=$('qaSource')&&$('qaSource').value;var hide=$('qaHideDone')&&$('qaHideDone').checked;var visible=0;rows.forEach(function(row){var ok=true;if(q&&norm(row.getAttribute('data-text')).indexOf(q)<0)ok=false;if(sev&&row.getAttribute('data-severity')!==sev)ok=false;if(review&&row.getAttribute('data-review')!==review)ok=false;if(source&&row.getAttribute('data-source')!==source)ok=false;if(hide&&row.classList.contains('done'))ok=false;row.style.display=ok?'':'none';if(ok)visible++;});if($('qaVisibleCount'))$('qaVisibleCount').textContent='" + JsString(L("Showing ", "显示 ")) + "'+visible+' / '+rows.length;}['qaSearch','qaSeverity','qaReview','qaSource','qaHideDone'].forEach(function(id){var el=$(id);if(el)el.addEventListener('input',apply);if(el)el.addEventListener('change',apply);});var clear=$('qaClearDone');if(clear)clear.addEventListener('click',function(){if(!confirm('" + JsString(L("Clear reviewed selections for this report?", "清除本报告的已复核勾选？")) + "'))return;state={};localStorage.removeItem(key);rows.forEach(function(row){row.classList.remove('done');var box=row.querySelector('input.issue-done');if(box)box.checked=false;});apply();});apply();})();</script>";
        }

        /// <summary>
        /// Unlike the other review checks, this one does not normalize the status. Statuses other
        /// than the three compared here add no review class, so their row gets no coloured left
        /// stripe.
        /// </summary>
        private static string BuildIssueRowClass(QaIssue issue)
        {
            string reviewClass = "";
            if (issue != null)
            {
                if (string.Equals(issue.AiReviewStatus, "likelyFalsePositive", StringComparison.OrdinalIgnoreCase))
                    reviewClass = " review-row-false";
                else if (string.Equals(issue.AiReviewStatus, "needsHumanReview", StringComparison.OrdinalIgnoreCase))
                    reviewClass = " review-row-human";
                else if (string.Equals(issue.AiReviewStatus, "valid", StringComparison.OrdinalIgnoreCase))
                    reviewClass = " review-row-valid";
            }
            return HtmlAttr(issue?.Severity) + reviewClass;
        }

        /// <summary>
        /// The checkbox with class issue-done is what the script connects to the row's storage key;
        /// its checked state lives only in the browser.
        /// </summary>
        private static string BuildRiskHtml(QaIssue issue)
        {
            if (issue == null)
                return "";
            StringBuilder sb = new StringBuilder();
            sb.Append("<div><strong>" + Html(issue.Severity) + "</strong></div>");
            sb.Append("<span class='badge'>" + Html(issue.IssueType) + "</span>");
            sb.Append("<span class='badge badge-source-" + HtmlAttr(issue.RuleSource) + "'>" + Html(issue.RuleSource) + "</span>");
            // Confidence is printed with two decimals, for example 0.8 becomes "Conf 0.80".
            sb.Append(string.Format("<span class='badge'>Conf {0:0.00}</span>", issue.Confidence));
            sb.Append("<label class='done-toggle'><input type='checkbox' class='issue-done'> " + Html(L("Reviewed", "已复核")) + "</label>");
            // The skip reason appears only when the issue could have been auto-applied but was
            // not, and a reason was recorded. If it was applied, only the badge is shown.
            if (issue.AutoApplied)
                sb.Append("<span class='badge badge-auto'>Auto-applied</span>");
            else if (issue.CanAutoApply && !string.IsNullOrWhiteSpace(issue.SkipReason))
                sb.Append("<div class='muted'>Auto-apply: " + Html(issue.SkipReason) + "</div>");
            return sb.ToString();
        }

        private static string BuildAiReviewHtml(QaIssue issue)
        {
            // A null issue or a blank status shows a dash, which agrees with the "notReviewed"
            // value in the row's data-review.
            if (issue == null || string.IsNullOrWhiteSpace(issue.AiReviewStatus))
                return "<span class='muted'>-</span>";
            // Any status other than valid or likelyFalsePositive gets the human-review style,
            // including unrecognised strings. The badge text shows the raw status, not the
            // normalized one.
            string cssClass = "review-human";
            if (string.Equals(issue.AiReviewStatus, "valid", StringComparison.OrdinalIgnoreCase))
                cssClass = "review-valid";
            if (string.Equals(issue.AiReviewStatus, "likelyFalsePositive", StringComparison.OrdinalIgnoreCase))
                cssClass = "review-false";
            StringBuilder sb = new StringBuilder();
            sb.Append("<span class='badge " + cssClass + "'>" + Html(issue.AiReviewStatus) + "</span>");
            if (!string.IsNullOrWhiteSpace(issue.AiReviewSeverity))
                sb.Append("<span class='badge'>" + Html(issue.AiReviewSeverity) + "</span>");
            if (!string.IsNullOrWhiteSpace(issue.AiReviewExplanation))
                sb.Append("<div>" + Html(issue.AiReviewExplanation) + "</div>");
            if (!string.IsNullOrWhiteSpace(issue.AiReviewSuggestedTarget))
                sb.Append("<div class='locator'>" + Html(L("AI suggestion: ", "AI 建议：")) + Html(issue.AiReviewSuggestedTarget) + "</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Used by the dashboard table. The badge uses the normalized status, so its text can
        /// differ from the grouping key it was built from.
        /// </summary>
        private static string BuildAiReviewStatusBadge(string status)
        {
            string normalized = NormalizeAiReviewStatus(status);
            string cssClass = "review-human";
            if (string.Equals(normalized, "valid", StringComparison.OrdinalIgnoreCase))
                cssClass = "review-valid";
            if (string.Equals(normalized, "likelyFalsePositive", StringComparison.OrdinalIgnoreCase))
                cssClass = "review-false";
            return "<span class='badge " + cssClass + "'>" + Html(normalized) + "</span>";
        }

        /// <summary>
        /// Lower ranks sort first. Blank and unrecognised statuses share rank 2 and sit between
        /// needsHumanReview and likelyFalsePositive, so "pending" ranks 2, the same as an
        /// unreviewed issue.
        /// </summary>
        private static int AiReviewRank(string status)
        {
            if (string.Equals(status, "valid", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(status, "needsHumanReview", StringComparison.OrdinalIgnoreCase))
                return 1;
            if (string.IsNullOrWhiteSpace(status))
                return 2;
            if (string.Equals(status, "likelyFalsePositive", StringComparison.OrdinalIgnoreCase))
                return 3;
            return 2;
        }
    }
}
