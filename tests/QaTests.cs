/*
 * End-to-end tests of the AI QA feature. Each test first writes the model settings and QA settings
 * it depends on into the shared application-data folder, because earlier tests leave theirs
 * behind, then builds XLIFF 1.2 files in a fresh temporary folder. The job, editor, settings and
 * verifier tests go through the host runners and dialog answerers from TestSupport, and a local
 * model server process backs the first two. The rule, reply-parsing and write-back tests instead
 * build LLMQABilingualProcessor through RunProcessor and reach its private fields and methods by
 * reflection, so renaming those private members breaks these tests without a compile error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio;
using Sdl.Core.Globalization;
using Sdl.Core.Settings;
using Sdl.ProjectAutomation.FileBased;
using Sdl.StandIn;
using Sdl.Terminology.TerminologyProvider.Core;
using Xunit;
using static IxdeVel.Tests.TestSupport;

namespace IxdeVel.Tests
{
    /// <summary>
    /// AI QA: the AIHelperLLMQATask batch task, editor AI LQA, AI QA settings action and page, the Verify
    /// checker, then the local QA rules, model reply parsing and the guarded write-back, joined as the host stand-in
    /// joins them, against the ModelServer stand-in (Free mode, own key). Run with HOME set to a temporary folder (README).
    /// </summary>
    public class QaTests
    {
        /// <summary>
        /// Expression-bodied, so the folder is resolved again on every access and follows the
        /// current environment instead of a value fixed when the class loads.
        /// </summary>
        private static string Shared => ProductBranding.GetAppDataDirectory();
        /// <summary>
        /// Instance non-public members only; every private field and method read below is an
        /// instance member, and a static one would not be found.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        // ---- jobs ----

        [Fact]
        public void Qa_task_over_two_files_reports_rule_and_model_findings_writes_reports_and_run_summary()
        {
            // The using block makes Dispose kill the server process even when an assertion throws.
            using (var server = ModelServerProcess.Start())
            {
                // Overwrites config.json and api_config.json so the add-in targets this server's
                // loopback URL rather than whatever an earlier test saved.
                WriteModelSettings(Shared, server.BaseUrl);
                // A CSV report is requested on purpose, so the per-file CSV assertion below shows
                // that none is written in this mode even when asked.
                LLMQASettingsStore.Save(new LLMQASettings { PreferNativeVerificationForOverlappingChecks = false, SaveCsvReport = true });
                string dir = NewDir();
                // The first 8 hex digits of a GUID keep this run's file and project names unique,
                // because the report folder is shared across runs and the assertions match files
                // by these prefixes.
                string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
                // Unit 1 has 5 in the source but 6 in the target, and unit 2 has an empty target,
                // giving the number and untranslated findings asserted below.
                string a = WriteXliff(dir, "qa" + tag + "a.xlf", Unit("1", "Take 5 tablets daily.", "Täglich 6 Tabletten nehmen."), Unit("2", "Empty one.", ""));
                // The target repeats "das", which feeds the repeated-word grammar finding.
                string b = WriteXliff(dir, "qa" + tag + "b.xlf", Unit("1", "Restart the device.", "Starte das das Gerät neu."));
                var project = new FileBasedProject("QaRun" + tag, dir, new Language("en-US"), new[] { new Language("de-DE") });

                // The runner gets every type of the add-in assembly and runs the task by its id
                // over both files as one project job.
                TaskRunResult result = new AutomaticTaskRunner(typeof(AILLMQATask).Assembly.GetTypes()).Run("AIHelperLLMQATask", project, new[] { a, b });

                // Every message is joined so that a failed Succeeded check prints what the task
                // reported.
                string all = string.Join("\n", result.Messages.Select(m => m.ToString()));
                Assert.True(result.Succeeded, all);
                Assert.Contains(result.Messages, m => m.SegmentId == "1" && m.Message.Contains("Source numbers=[5], target numbers=[6]"));
                Assert.Contains(result.Messages, m => m.SegmentId == "2" && m.Message.StartsWith("[Major/Untranslated]"));
                Assert.Contains(result.Messages, m => m.Message.StartsWith("[Minor/Grammar]") && m.Message.Contains("The target repeats a word."));
                string reports = AIQAReportManager.GetReportDirectory();
                // Single fails on zero and on several matches, so each file must have exactly one
                // HTML report.
                Assert.Single(Directory.GetFiles(reports, "qa" + tag + "a_*_llmqa.html"));
                Assert.Single(Directory.GetFiles(reports, "qa" + tag + "b_*_llmqa.html"));
                Assert.Empty(Directory.GetFiles(reports, "qa" + tag + "*_llmqa.csv")); // Free: HTML only
                Assert.Single(Directory.GetFiles(reports, "QaRun" + tag + "_*_aiqa_project_summary.html"));
                // The project summary CSV is named after the project, not after a file, and must
                // exist exactly once.
                string csv = File.ReadAllText(Directory.GetFiles(reports, "QaRun" + tag + "_*_aiqa_project_summary.csv").Single());
                // File names appear quoted in the summary CSV, one row per processed file.
                Assert.Contains("\"qa" + tag + "a.xlf\"", csv);
                Assert.Contains("\"qa" + tag + "b.xlf\"", csv);
                // Both XLIFF files are read back after the run, and neither may contain an
                // insertion marker.
                Assert.DoesNotContain("x-insert", File.ReadAllText(b) + File.ReadAllText(a)); // Free: no tracked changes
            }
        }

        [Fact]
        public void Editor_lqa_shows_its_result_dialog()
        {
            using (var server = ModelServerProcess.Start())
            {
                WriteModelSettings(Shared, server.BaseUrl);
                // The doubled "ist" gives the model something to report in the LQA result.
                string path = WriteXliff(NewDir(), "lqa.xlf", Unit("1", "This is good.", "Das ist ist gut."));
                var editor = OpenInEditor(path);
                var forms = new List<string>();

                // Segment 0 is made active first; message boxes go to the returned list and every
                // other form's type name is recorded.
                var boxes = RunEditorAction("IxdeVelCopilotLQA", editor, 0, form => forms.Add(form.GetType().Name));

                // An empty list means no message box, such as an error, came up during the action.
                Assert.Empty(boxes);
                Assert.Contains("LQADialog", forms);
            }
        }

        [Fact]
        public void Qa_settings_action_saves_the_settings_form()
        {
            // No model server is started here; the URL only needs to be present in config.json for
            // the form to load.
            WriteModelSettings(Shared, "http://127.0.0.1:9/v1");
            // Answers are keyed by window caption, and each array entry is one step run on one
            // timer tick.
            var answers = new Dictionary<string, Action<Form>[]>
            {
                ["IxdeVel Copilot for Trados Studio - Settings"] = new Action<Form>[]
                {
                    f =>
                    {
                        ((TextBox)Field(f, "txtModelName")).Text = "qa-model";
                        // Single also checks that the form has exactly one Save Settings button.
                        Descendants(f).OfType<Button>().Single(b => b.Text == "Save Settings").PerformClick();
                    }
                }
            };
            // The settings action runs inside AnswerDialogs, which fills the form above and
            // confirms every other box with Yes or OK.
            var boxes = AnswerDialogs(answers, null, () => AddInLoader.FromAssembly(typeof(ProductBranding).Assembly).FindAction("IxdeVelAiQaSettings").Run());

            // The only box answered is the save confirmation, so any error box would make this
            // assertion fail.
            Assert.Equal(new[] { "Saved" }, boxes);
            // The saved JSON is compact, so the key and value must sit next to each other without
            // spaces.
            Assert.Contains("\"ModelName\":\"qa-model\"", File.ReadAllText(Path.Combine(Shared, "config.json")));
        }

        [Fact]
        public void Qa_rules_form_saves_llm_qa_settings_and_the_page_shows_the_new_prompt()
        {
            WriteModelSettings(Shared, "http://127.0.0.1:9/v1");
            var answers = new Dictionary<string, Action<Form>[]>
            {
                ["IxdeVel Copilot AI QA Settings"] = new Action<Form>[]
                {
                    f =>
                    {
                        ((TextBox)Field(f, "txtCustomPrompt")).Text = "Check units and dosages.";
                        Descendants(f).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                    }
                }
            };
            // Set inside the lambda and read after AnswerDialogs returns.
            string shownPrompt = null;
            var boxes = AnswerDialogs(answers, null, () =>
            {
                // The dialog watchers skip SettingsPageDialog, so the test opens, shows and closes
                // it itself.
                using (var dialog = SettingsPageDialog.Create(typeof(AILLMQATask), new SettingsBundle()))
                {
                    dialog.Show();
                    // The click opens the rules form modally; the timer fills and saves it during
                    // the modal loop, so the prompt below is read after the save.
                    Descendants(dialog).OfType<Button>().Single(b => b.Text == "IxdeVel Copilot AI QA Rules/Templates...").PerformClick();
                    // The prompt box is a private field of the page, read by reflection.
                    shownPrompt = ((TextBox)typeof(AIBatchSettingsUI).GetField("txtPromptTier1", Private).GetValue(dialog.Page)).Text;
                    dialog.Close();
                }
            });

            // The confirmation box shown after the rules form saves is the only box answered.
            Assert.Equal(new[] { "IxdeVel Copilot AI QA" }, boxes);
            Assert.Equal("Check units and dosages.", shownPrompt); // the page reloads what the form saved
            // LLMQASettingsStore persists the QA rules to this file, separate from config.json.
            Assert.Contains("Check units and dosages.", File.ReadAllText(LLMQASettingsStore.ConfigPath));
        }

        [Fact]
        public void Verifier_reports_empty_target_number_date_operator_and_path_problems()
        {
            // Default QA settings, so nothing saved by an earlier test changes what the verifier
            // reports.
            LLMQASettingsStore.Save(new LLMQASettings());
            // Unit 6 writes the same date, March 5, 2024, in another format and keeps the number
            // 10, so it should pass.
            string path = WriteXliff(NewDir(), "verify.xlf",
                Unit("1", "Empty one.", ""),
                Unit("2", "Take 5 tablets.", "Nimm 6 Tabletten."),
                Unit("3", "Due on 2024-03-05.", "Fällig am 06.03.2024."),
                Unit("4", "Keep it &lt;= 10.", "Halte es &gt;= 10."),
                Unit("5", "Copy C:\\Data\\in.txt now.", "Jetzt kopieren."),
                Unit("6", "Due on March 5, 2024 at 10.", "Fällig am 2024-03-05 um 10."));

            // The runner looks for the verifier among the assembly's types and runs it over the
            // loaded document.
            var messages = new VerifierRunner(typeof(AIQAVerifierPrototype).Assembly.GetTypes()).Run(BilingualDocument.Load(path));

            // Joins one segment's messages as "Level:Message" with "|", so Contains checks a
            // substring and "" means the segment got no message.
            Func<string, string> at = id => string.Join("|", messages.Where(m => m.SegmentId == id).Select(m => m.Level + ":" + m.Message));
            Assert.Contains("Error:Target segment is empty", at("1"));
            Assert.Contains("Warning:Number set differs", at("2"));
            Assert.Contains("Warning:Date value differs", at("3"));
            Assert.Contains("Warning:Comparison operator differs", at("4"));
            Assert.Contains("Warning:File path", at("5"));
            Assert.Equal("", at("6"));
        }

        // ---- local QA rules: each family fails on the first pair and stays quiet on the second ----

        [Theory]
        [InlineData("Open the file now.", "", "[Major/Untranslated]")]
        [InlineData("Open the file now.", "Open the file now.", "[Major/Untranslated]")]
        [InlineData("Take 5 tablets daily.", "Täglich 6 Tabletten nehmen.", "Source numbers=[5], target numbers=[6]")]
        [InlineData("Take 5 tablets daily.", "Täglich 5 Tabletten nehmen.", "")]
        [InlineData("Due on 2024-03-05.", "Fällig am 2024-03-06.", "Source dates=[2024-03-05], target dates=[2024-03-06]")]
        [InlineData("Due on March 5, 2024.", "Fällig am 2024-03-05.", "")]
        [InlineData("Keep the dose &lt;= 10 ml.", "Die Dosis &gt;= 10 ml halten.", "Source operators=[&lt;=], target operators=[&gt;=]")]
        [InlineData("Keep the dose ≤ 10 ml.", "Die Dosis &lt;= 10 ml halten.", "")]
        [InlineData("It costs $20 now.", "Es kostet jetzt 20 EUR.", "Source currency=[USD 20], target currency=[EUR 20]")]
        [InlineData("It costs $20 now.", "Es kostet jetzt 20 USD.", "")]
        [InlineData("Hello {0}, welcome.", "Hallo, willkommen.", "Source placeholders=[{0}]")]
        [InlineData("Hello {0}, welcome.", "Hallo {0}, willkommen.", "")]
        [InlineData("See https://example.com/a for help.", "Siehe https://example.com/b für Hilfe.", "Source urls=[https://example.com/a]")]
        [InlineData("Copy C:\\Data\\in.txt now.", "Jetzt kopieren.", "Source paths=[C:\\Data\\in.txt]")]
        [InlineData("Copy C:\\Data\\in.txt now.", "Jetzt C:\\Data\\in.txt kopieren.", "")]
        [InlineData("Open <g id=\"1\">Settings</g> now.", "Öffne jetzt Einstellungen.", "[Major/Tag]")]
        [InlineData("Open <g id=\"1\">Settings</g> now.", "Öffne jetzt <g id=\"1\">Einstellungen</g>.", "")]
        [InlineData("Open the file now.", "Öffne  die Datei jetzt.", "[Minor/Style]")]
        [InlineData("Open the file now.", "Öffne die die Datei jetzt.", "[Minor/Grammar]")]
        [InlineData("Open the file (now).", "Öffne die Datei (jetzt.", "[Minor/Punctuation]")]
        [InlineData("Open the file now.", "Öffne die Datei jetzt!", "[Minor/Punctuation]")]
        [InlineData("Open “Settings” now.", "Öffne jetzt „Einstellungen“.", "")]
        [InlineData("Use Word™ today.", "Nutze Word heute.", "™")]
        [InlineData("Use Word™ today.", "Nutze Word™ heute.", "")]
        [InlineData("Install the Beta today.", "Heute die Testversion installieren.", "Regex checklist")]
        [InlineData("Install the Beta today.", "Heute die Beta installieren.", "")]
        [InlineData("Open the configuration file now please.", "Ja.", "[Minor/Other]")]
        [InlineData("Save the file.", "Speichere das Dokument.", "[Moderate/Terminology]")]
        [InlineData("Save the file.", "Speichere die Datei.", "")]
        [InlineData("Press the button now.", "Drücke jetzt den Knopf.", "Required term: button=>Schaltfläche")]
        [InlineData("Press the button now.", "Drücke jetzt die Schaltfläche.", "")]
        [InlineData("Click the link now.", "Jetzt den Link klicken.", "Forbidden term: click=>klicken")]
        [InlineData("Open it now.||Open it now.", "Öffne es jetzt.||Mach es jetzt auf.", "Consistency")]
        [InlineData("Open it now.||Open it now.", "Öffne es jetzt.||Öffne es jetzt.", "")]
        [InlineData("Show pages.||Show images.", "Bilder zeigen.||Bilder zeigen.", "[Minor/Consistency]")]
        [InlineData("Show page.||Show pages.", "Seiten zeigen.||Seiten zeigen.", "[Moderate/Grammar]")]
        public void Local_rule_family_flags_the_bad_pair_and_passes_the_good_one(string sources, string targets, string expected)
        {
            // Inputs with "||" become several units, ids 1, 2 and so on, which the consistency
            // cases need; sources and targets must split into the same number of parts.
            var messages = RunProcessor(sources.Split(new[] { "||" }, StringSplitOptions.None), targets.Split(new[] { "||" }, StringSplitOptions.None), qa =>
            {
                // Pairs use the form "source=>target" and are set in every case, so each good pair
                // must also pass the term and regex checks.
                qa.RequiredTerminologyPairs = "button=>Schaltfläche";
                qa.ForbiddenTerminologyPairs = "click=>klicken";
                qa.RegexChecklist = @"\bBeta\b";
            }).Collector.Messages.Select(m => m.Message).ToList();

            // An empty expected string demands silence from every rule family. Otherwise the text
            // is HTML-decoded first, because sources are escaped in XLIFF, for example "&lt;=" is
            // looked for as "<=".
            if (expected.Length == 0)
                Assert.Empty(messages);
            else
                Assert.Contains(messages, m => m.Contains(System.Net.WebUtility.HtmlDecode(expected)));
        }

        // ---- model reply parsing ----

        [Theory]
        [InlineData("{\"issues\":[{\"segmentId\":\"1\",\"issueType\":\"Mistranslation\",\"severity\":\"Major\",\"confidence\":0.9,\"evidence\":\"Knopf\",\"explanation\":\"wrong\",\"suggestedTarget\":\"Taste\",\"canAutoApply\":false}]}", "Mistranslation/Major", 0)]
        [InlineData("Sure:\n```json\n{\"issues\":[{\"segmentId\":\"1\",\"issueType\":\"Omission\",\"severity\":\"major\",\"confidence\":80}]}\n```", "Omission/Moderate", 0)]
        [InlineData("{\"issues\":[{\"segmentId\":\"1\",\"issueType\":\"Number\",\"severity\":\"Critical\",\"confidence\":0.9}]}", "", 0)]
        [InlineData("{\"issues\":[]}", "", 0)]
        [InlineData("{\"issues\":[{\"segmentId\":\"99\",\"issueType\":\"Omission\",\"severity\":\"Major\"}]}", "", 1)]
        [InlineData("I found no problems in this segment.", "", 1)]
        [InlineData("{\"issues\":\"none\"}", "", 1)]
        public void Model_reply_is_parsed_into_findings_or_counted_as_a_model_error(string reply, string expected, int expectedErrors)
        {
            // Rule checks are off so that only parsed model issues reach _issues; the run still
            // fills _pendingSegments with the one unit, id 1.
            var run = RunProcessor(new[] { "Press the key now." }, new[] { "Drücke jetzt den Knopf." }, qa => qa.RunRuleChecks = false);
            object processor = run.Processor;

            // The model call is skipped, and the parser gets the reply and the segments it would
            // have been sent with.
            processor.GetType().GetMethod("ParseLlmIssues", Private).Invoke(processor, new[] { reply, Field(processor, "_pendingSegments") });

            var issues = ((IEnumerable)Field(processor, "_issues")).Cast<object>()
                .Select(i => (string)Prop(i, "IssueType") + "/" + (string)Prop(i, "Severity")).ToList();
            // Worked case: "major" with confidence 80 inside a fenced block is expected as
            // Omission/Moderate; the Number/Critical issue and an empty issues array yield
            // nothing, and only unknown segment 99, prose and a non-array issues value count as
            // model errors.
            Assert.Equal(expected.Length == 0 ? new string[0] : new[] { expected }, issues);
            Assert.Equal(expectedErrors, (int)Field(processor, "_llmErrorCount"));
        }

        // ---- tag check and rollback of a write-back ----

        [Fact]
        public void Auto_apply_writes_a_tracked_change_and_rolls_back_when_the_tag_layout_would_change()
        {
            // Filled through the savedPath callback so the saved XLIFF can be read after Save.
            string path = null;
            // Unit 1 is plain text, unit 2 holds a g pair, and unit 3 holds a note marker; all
            // three targets repeat or misplace words.
            var run = RunProcessor(
                new[] { "This is fine.", "Open <g id=\"1\">Settings</g> and <x id=\"2\"/> now.", "Call <mrk mtype=\"x-note\">N</mrk> now." },
                new[] { "Das ist ist gut.", "Öffne <g id=\"1\">Einstellungen</g> jetzt.", "Rufen <mrk mtype=\"x-note\">N</mrk> Sie Sie an." },
                qa => { qa.RunRuleChecks = false; qa.AutoApplyTrackedChanges = true; },
                p => path = p);
            object processor = run.Processor;
            var segments = ((IList)Field(processor, "_pendingSegments")).Cast<object>().ToList();
            // Called directly with an issue and its segment, as the processor would after parsing
            // a reply.
            var apply = processor.GetType().GetMethod("ValidateAndMaybeApply", Private);

            // Dropping one "ist" leaves the tag layout unchanged, so it should be applied as a
            // tracked deletion.
            object good = NewIssue(processor, "Das ist gut.");
            apply.Invoke(processor, new[] { good, segments[0] });
            // The suggestion is plain text without the g pair, so the write-back changes the tag
            // layout and must be rolled back.
            object tagLoss = NewIssue(processor, "Öffne Einstellungen und jetzt.");
            apply.Invoke(processor, new[] { tagLoss, segments[1] });
            // The duplicate "Sie" sits after the note marker, which checks that the deletion lands
            // outside it.
            object afterMarker = NewIssue(processor, "Rufen Sie an.");
            apply.Invoke(processor, new[] { afterMarker, segments[2] });
            // Writes the edited document back to path, so the assertions read what a user would
            // get.
            run.Document.Save();

            // SkipReason is shown as the failure text if the safe edit was not applied.
            Assert.True((bool)Prop(good, "AutoApplied"), (string)Prop(good, "SkipReason"));
            Assert.False((bool)Prop(tagLoss, "AutoApplied"));
            Assert.StartsWith("Tag validation failed after writeback; original target restored", (string)Prop(tagLoss, "SkipReason"));
            string saved = File.ReadAllText(path);
            Assert.Matches("<target>Das<mrk mtype=\"x-delete\"[^>]*> ist</mrk> ist gut.</target>", saved);
            // The rolled-back target is byte for byte what was written at the start.
            Assert.Contains("<target>Öffne <g id=\"1\">Einstellungen</g> jetzt.</target>", saved);
            Assert.Matches("<mrk mtype=\"x-note\">N</mrk><mrk mtype=\"x-delete\"[^>]*> Sie</mrk> Sie an.</target>", saved); // later text stays outside the marker
        }

        // ---- helpers ----

        private sealed class ProcessorRun
        {
            /// <summary>
            /// The engine, kept so tests can reach its private state after the run.
            /// </summary>
            public LLMQABilingualProcessor Processor;
            /// <summary>
            /// The loaded document, which callers save to persist write-backs.
            /// </summary>
            public BilingualDocument Document;
            /// <summary>
            /// Receives the rule messages reported during the run.
            /// </summary>
            public MessageCollector Collector;
        }

        /// <summary>
        /// Runs the QA engine over a document as the task's converter does, model checks off. The Free policy resets
        /// the rule settings to the "general" template in the constructor, so the test's rule settings are put on the
        /// engine's own settings object afterwards.
        /// </summary>
        private static ProcessorRun RunProcessor(string[] sources, string[] targets, Action<LLMQASettings> tweak, Action<string> savedPath = null)
        {
            WriteModelSettings(Shared, "http://127.0.0.1:9/v1");
            // Model checks and full reports off, so a run produces only local rule messages and no
            // files.
            LLMQASettingsStore.Save(new LLMQASettings { RunLlmChecks = false, PreferNativeVerificationForOverlappingChecks = false, SaveFullReports = false });
            string dir = NewDir();
            // Unit ids are 1-based positions; targets[i] needs at least as many targets as
            // sources.
            string path = WriteXliff(dir, "rules.xlf", sources.Select((s, i) => Unit((i + 1).ToString(), s, targets[i])).ToArray());
            savedPath?.Invoke(path);
            // A one-entry termbase, file to Datei, which the terminology case "Speichere das
            // Dokument" breaks.
            File.WriteAllText(Path.Combine(dir, "tb.tsv"), "#en-US\tde-DE\nfile\tDatei\n");
            var termbases = new List<ITerminologyProvider> { new TabSeparatedTerminologyProvider(Path.Combine(dir, "tb.tsv")) };
            var project = new FileBasedProject("Rules", dir, new Language("en-US"), new[] { new Language("de-DE") });
            var processor = new LLMQABilingualProcessor(new SettingsBundle().GetSettingsGroup<AIBatchSettings>(), "rules.xlf", "p", "Rules", "German", termbases, project, null);
            // The engine's own settings object, changed in place; changes to the stored settings
            // would not reach it after construction.
            var qa = (LLMQASettings)Field(processor, "_qaSettings");
            // Case pattern checks are switched on for every rule case.
            qa.EnableCasePatternChecks = true;
            tweak(qa);
            var document = BilingualDocument.Load(path);
            var converter = new MultiFileConverter();
            converter.AddBilingualProcessor(processor);
            var collector = new MessageCollector();
            // The converter drives the processor over every unit and sends its messages to the
            // collector.
            converter.Run(document, collector);
            return new ProcessorRun { Processor = processor, Document = document, Collector = collector };
        }

        /// <summary>
        /// Builds a model-style issue marked auto-applicable with high confidence, holding only the
        /// suggested target.
        /// </summary>
        private static object NewIssue(object processor, string suggestion)
        {
            // QaIssue is a private nested type, so the non-public constructor is allowed.
            object issue = Activator.CreateInstance(processor.GetType().GetNestedType("QaIssue", BindingFlags.NonPublic), true);
            foreach (var pair in new Dictionary<string, object>
            {
                { "IssueType", "Grammar" }, { "Severity", "Critical" }, { "RuleSource", "LLM" }, { "Confidence", 0.95 },
                { "CanAutoApply", true }, { "SuggestedTarget", suggestion }
            })
            {
                // Properties are set by name; the value types must match, so Confidence must be a
                // double property.
                issue.GetType().GetProperty(pair.Key).SetValue(issue, pair.Value);
            }
            return issue;
        }

        private static object Field(object target, string name)
        {
            // GetField returns null for a missing name, which then throws NullReferenceException
            // here.
            return target.GetType().GetField(name, Private).GetValue(target);
        }

        private static object Prop(object target, string name)
        {
            // Public instance properties only, unlike Field.
            return target.GetType().GetProperty(name).GetValue(target);
        }
    }
}
