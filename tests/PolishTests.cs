using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio;
using Sdl.Core.Globalization;
using Sdl.Core.Settings;
using Sdl.Desktop.IntegrationApi;
using Sdl.ProjectAutomation.FileBased;
using Sdl.StandIn;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;
using Xunit;
using static IxdeVel.Tests.TestSupport;

namespace IxdeVel.Tests
{
    /// <summary>
    /// AI Polish: editor Polish/Explain/Settings actions, the AIHelperPolishTask batch task, its settings
    /// page and the start-up cache clean-up, joined as the host stand-in joins them, against the ModelServer stand-in
    /// (Free mode, own key). Run with HOME set to a temporary folder (README).
    /// </summary>
    public class PolishTests
    {
        /// <summary>
        /// This process's data folder. The settings-page test later gives its child process the
        /// same HOME and reads the results from here.
        /// </summary>
        private static string Shared => ProductBranding.GetAppDataDirectory();

        // ---- jobs ----

        // The editor actions run in the start program with a HOME of their own: the Free editor-call count is per day
        // and per user, and other test classes use up the same count in this process.

        [Fact]
        public void Editor_polish_writes_tracked_changes_and_translates_an_empty_target()
        {
            using (var server = ModelServerProcess.Start())
            {
                string home = NewHome(server.BaseUrl);
                string path = WriteXliff(NewDir(), "editor.xlf",
                    Unit("1", "This is <g id=\"1\">red</g>.", "Das ist ist <g id=\"1\">rot</g>."),
                    Unit("2", "Hello  world.", ""));

                // Each run is a separate process acting on one segment id. "document saved" in its
                // output shows that the action wrote the file.
                Assert.Contains("[host] document saved", RunHost(home, path, "--action", "IxdeVelCopilotPolish", "--segment", "1"));
                Assert.Contains("[host] document saved", RunHost(home, path, "--action", "IxdeVelCopilotPolish", "--segment", "2"));

                string saved = File.ReadAllText(path);
                // The doubled "ist" becomes an x-delete marker credited to "IxdeVel Copilot", and
                // the g tag keeps its place.
                Assert.Matches("<target>Das<mrk mtype=\"x-delete\" author=\"IxdeVel Copilot\"[^>]*> ist</mrk> ist <g id=\"1\">rot</g>.</target>", saved);
                Assert.Contains("<target>Hello world.</target>", saved);
                // The two runs are separate processes, yet the count reaches 2, so the meter
                // persists in the shared folder between runs.
                Assert.Matches("\"polish\": 2", File.ReadAllText(Path.Combine(home, ".config", "IxdeVel", "Shared", "usage_meter.json")));
            }
        }

        [Fact]
        public void Editor_explain_counts_a_call_and_leaves_the_document_alone()
        {
            using (var server = ModelServerProcess.Start())
            {
                string home = NewHome(server.BaseUrl);
                string path = WriteXliff(NewDir(), "explain.xlf", Unit("1", "Keep out of reach of children.", "Außer Reichweite von Kindern aufbewahren."));
                // This copy of the file is compared byte for byte after the run, to prove Explain
                // changes nothing.
                string before = File.ReadAllText(path);

                string output = RunHost(home, path, "--action", "IxdeVelCopilotExplain");

                Assert.DoesNotContain("document saved", output);
                Assert.Equal(before, File.ReadAllText(path));
                Assert.Matches("\"explain\": 1", File.ReadAllText(Path.Combine(home, ".config", "IxdeVel", "Shared", "usage_meter.json")));
                // The debug log receives the explain request's mode line, as written by the code.
                Assert.Contains("模式: explain", File.ReadAllText(Path.Combine(home, ".config", "IxdeVel", "Shared", "ai_debug_log.txt")));
            }
        }

        [Fact]
        public void Batch_polish_task_writes_tracked_changes_report_and_token_csvs()
        {
            using (var server = ModelServerProcess.Start())
            {
                string dir = NewDir();
                // File a holds a tagged unit with a doubled word and an empty target. File b holds
                // a single doubled "Tag".
                string a = WriteXliff(dir, "a.xlf", Unit("1", "This is <g id=\"1\">red</g>.", "Das ist ist <g id=\"1\">rot</g>."), Unit("2", "Blue sky.", ""));
                string b = WriteXliff(dir, "b.xlf", Unit("1", "Good day.", "Guten Tag Tag."));

                // Both files go through one task run in one child process. RunPolishTask has
                // already checked completion and one save per file.
                string shared = RunPolishTask(server, a, b);

                string savedA = File.ReadAllText(a);
                Assert.Matches("<target>Das<mrk mtype=\"x-delete\"[^>]*> ist</mrk> ist <g id=\"1\">rot</g>.</target>", savedA);
                Assert.Matches("<target><mrk mtype=\"x-insert\"[^>]*>Blue sky.</mrk></target>", savedA); // empty target: one Insert
                Assert.Matches("<target>Guten<mrk mtype=\"x-delete\"[^>]*> Tag</mrk> Tag.</target>", File.ReadAllText(b));
                Assert.Contains("[Batch Report] File: b.xlf", File.ReadAllText(Path.Combine(shared, "batch_report.txt")));
                // b.xlf is listed in the file-usage CSV with a count of 1, matching its single
                // unit.
                Assert.Contains(",b.xlf,1,", File.ReadAllText(Path.Combine(shared, "ai_file_usage.csv")));
                // Units without origin or percent attributes land in tier 3, as the tier-routing
                // test shows, hence the batch-tier3 label.
                Assert.Contains("batch-tier3", File.ReadAllText(Path.Combine(shared, "ai_token_usage.csv")));
                Assert.Matches("\"AiPolishBatchRuns\": 2", File.ReadAllText(Path.Combine(shared, "usage_meter.json"))); // recorded once per file
            }
        }

        [Fact]
        public void Batch_settings_page_values_and_picked_api_profile_reach_the_task_run()
        {
            using (var server = ModelServerProcess.Start())
            {
                // The profile goes into the real profile store under this process's HOME. Removing
                // any earlier "page-run" first keeps reruns from adding a duplicate.
                var profiles = ApiProfileManager.LoadOrInitialize();
                profiles.Profiles.RemoveAll(p => p.ProfileId == "page-run");
                profiles.Profiles.Add(new ApiProfile { ProfileId = "page-run", Name = "Page Run", BaseUrl = server.BaseUrl, ModelName = "profile-model", ApiKey = "sk-profile-key", RequestTimeoutSeconds = 90 });
                ApiProfileManager.Save(profiles);
                string file = WriteXliff(NewDir(), "page.xlf", Unit("1", "Good day.", "Guten Tag Tag."));
                // A file-based project in the XLIFF's folder, en-US to de-DE, whose settings
                // bundle is loaded and saved below.
                var project = new FileBasedProject("page", Path.GetDirectoryName(file), new Language("en-US"), new[] { new Language("de-DE") });

                // The project's settings bundle, as the host keeps it: the Polish page, then OK on the QA page.
                var bundle = ProjectSettingsFile.Load(project);
                // WithDialogWatcher is given a handler that does nothing with the forms passed to
                // it.
                WithDialogWatcher(form => { }, () =>
                {
                    using (var dialog = SettingsPageDialog.Create(typeof(AIBatchTask), bundle))
                    {
                        ((NumericUpDown)Field(dialog.Page, "numFuzzyLowerBound")).Value = 60;
                        ((CheckBox)Field(dialog.Page, "chkProcessStatusDraft")).Checked = true;
                        ((CheckBox)Field(dialog.Page, "chkUseContext")).Checked = true;
                        var combo = (ComboBox)Field(dialog.Page, "cmbApiProfile");
                        // The entry whose text contains "Page Run" is selected. Selecting it fills
                        // the model name and timeout from the profile, as the next two lines
                        // check.
                        combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString().Contains("Page Run"));
                        Assert.Equal("profile-model", ((TextBox)Field(dialog.Page, "txtModelName")).Text);
                        Assert.Equal(90, ((NumericUpDown)Field(dialog.Page, "numRequestTimeout")).Value);
                        Assert.True(dialog.SaveAndClose());
                    }
                });
                // Saving and then reloading the bundle means the QA page starts from what the
                // Polish page stored.
                ProjectSettingsFile.Save(project, bundle);
                bundle = ProjectSettingsFile.Load(project);
                WithDialogWatcher(form => { }, () =>
                {
                    using (var dialog = SettingsPageDialog.Create(typeof(AILLMQATask), bundle))
                    {
                        Assert.True(dialog.SaveAndClose());
                    }
                });
                ProjectSettingsFile.Save(project, bundle);

                string profileJson = File.ReadAllText(ApiProfileManager.ApiProfileConfigPath);
                Assert.DoesNotContain("sk-profile-key", profileJson);
                Assert.Contains("dpapi:v1:", profileJson);
                Assert.Contains("\"FuzzyLowerBound\":60", File.ReadAllText(Path.Combine(Shared, "api_config.json"))); // kept by OK on the QA page

                // The child gets this process's HOME so it reads the profile and settings written
                // above, and it writes its report into Shared.
                string home = Environment.GetEnvironmentVariable("HOME");
                Assert.Contains("[host] saved: ", RunHost(home, "--run-task", "AIHelperPolishTask", file));
                string log = File.ReadAllText(Path.Combine(Shared, "batch_report.txt"));
                // batch_report.txt may hold earlier runs. Only the text after the last "task
                // started" is checked.
                log = log.Substring(log.LastIndexOf("task started", StringComparison.Ordinal));
                Assert.Contains("FuzzyLowerBound: 60%", log);
                Assert.Contains("UseContext: True", log);
                // Draft appears in the status scope because chkProcessStatusDraft was ticked on
                // the page.
                Assert.Matches("Confirmation status scope.*Draft", log);
                // The model named by the picked profile is the effective model, and it is also
                // written to the token CSV.
                Assert.Contains("EffectiveModel=profile-model", log);
                Assert.Contains(",profile-model,", File.ReadAllText(Path.Combine(Shared, "ai_token_usage.csv")));
                Assert.Matches("<target>Guten<mrk mtype=\"x-delete\"[^>]*> Tag</mrk> Tag.</target>", File.ReadAllText(file));
            }
        }

        [Fact]
        public void Start_up_cache_clean_up_removes_old_add_in_caches_only()
        {
            // A fake Plugins tree in a temporary folder. The add-in folder receives a copy of
            // every file in BinDir, so the host runs from inside it.
            string plugins = Path.Combine(NewDir(), "Plugins");
            string current = Path.Combine(plugins, "Unpacked", "IxdeVel.Copilot.TradosStudio");
            Directory.CreateDirectory(current);
            foreach (string file in Directory.GetFiles(BinDir))
                File.Copy(file, Path.Combine(current, Path.GetFileName(file)));
            // One folder carries a version suffix and one carries another name of the add-in. Both
            // are expected to be deleted.
            string[] stale = { Path.Combine(plugins, "Unpacked", "IxdeVel.Copilot.TradosStudio 1.9"), Path.Combine(plugins, "Unpacked", "Trados Studio AI Helper") };
            // another add-in of the maker, and other vendors' folders beside the add-in's own (the TM Cleaner warm-up at 20 s)
            string[] kept = { Path.Combine(plugins, "Unpacked", "OtherVendor.Plugin"), Path.Combine(plugins, "Unpacked", "IxdeVel.Copilot.Glossary"),
                              Path.Combine(plugins, "Unpacked", "vendor.a"), Path.Combine(plugins, "Unpacked", "vendor.b"), Path.Combine(plugins, "Unpacked", "vendor.c") };
            foreach (string d in stale.Concat(kept)) Directory.CreateDirectory(d);
            Directory.CreateDirectory(Path.Combine(plugins, "Packages"));
            // The stale packages have other names or a version suffix. The current package and the
            // other vendor's package must survive.
            string[] stalePackages = { "IxdeVel Copilot for Trados Studio 3.sdlplugin", "IxdeVel.Copilot.TradosStudio 2.sdlplugin" };
            string[] keptPackages = { "IxdeVel.Copilot.TradosStudio.sdlplugin", "OtherVendor.sdlplugin" };
            foreach (string p in stalePackages.Concat(keptPackages)) File.WriteAllText(Path.Combine(plugins, "Packages", p), "zip");

            // The host gets no path argument and no HOME override, only its own location two
            // levels under Plugins. The 25 s exit leaves room for the 20 s warm-up noted above.
            var host = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(current, "TradosStudio.exe") + "\" --exit-after 25") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit prevents a hang if the child fills the
            // redirected output pipe.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();

            Assert.Contains("initializer ran: IxdeVel.Copilot.TradosStudio.PluginCacheMaintenanceInitializer", output);
            // Each directory is passed as the assertion message, so a failure names the folder.
            Assert.All(stale, d => Assert.False(Directory.Exists(d), d));
            Assert.All(kept.Concat(new[] { current }), d => Assert.True(Directory.Exists(d), d));
            Assert.All(stalePackages, p => Assert.False(File.Exists(Path.Combine(plugins, "Packages", p)), p));
            Assert.All(keptPackages, p => Assert.True(File.Exists(Path.Combine(plugins, "Packages", p)), p));
        }

        [Fact]
        public void Style_guide_manager_adds_exports_and_imports_a_profile_and_auto_selects_it()
        {
            // The export file's path is answered in the save and open dialogs by AnswerDialogs,
            // using the filePath given to RunSettingsPage.
            string export = Path.Combine(NewDir(), "style_guides.export.json");
            var answers = new Dictionary<string, Action<Form>[]>
            {
                ["Style Guide Manager"] = new Action<Form>[]
                {
                    f => Press(f, "Add"),                 // editor below: name + project keyword
                    f => Press(f, "Export..."),           // written to the path typed in the save dialog
                    f => { Descendants(f).OfType<ListBox>().Single().SelectedIndex = 0; Press(f, "Delete"); },
                    f => Press(f, "Import..."),           // read back: the profile returns
                    f => Press(f, "OK"),
                },
                ["Add Style Guide Profile"] = new Action<Form>[]
                {
                    f =>
                    {
                        // The second text box takes the name and the last takes the keyword
                        // "acme". The keyword matches the project "Acme Pharma 2026" set up by
                        // RunSettingsPage.
                        Descendants(f).OfType<TextBox>().ElementAt(1).Text = "Acme Guide";
                        Descendants(f).OfType<TextBox>().Last().Text = "acme";
                        Press(f, "OK");
                    }
                },
            };
            var boxes = RunSettingsPage(export, answers, page =>
            {
                Click(page, "btnStyleGuideManage");
                // After the manager closes, the combo shows the re-imported profile because its
                // keyword is contained in the project name.
                Assert.Contains("Acme Guide", ((ComboBox)Field(page, "cmbStyleGuideProfile")).Text); // bound by project name
            });

            // The message boxes in the order shown: the export result, the delete confirmation,
            // then the import choice.
            Assert.Equal(new[] { "Done", "Confirm Deletion", "Import Strategy" }, boxes);
            Assert.Contains("Acme Guide", File.ReadAllText(export));
            // The imported profile is written to the style-guide config file, not only kept on the
            // page.
            Assert.Contains("Acme Guide", File.ReadAllText(StyleGuideManager.StyleGuideConfigPath));
        }

        [Fact]
        public void Api_profile_manager_adds_exports_and_imports_a_profile_and_auto_applies_it()
        {
            string export = Path.Combine(NewDir(), "api_profiles.export.json");
            var answers = new Dictionary<string, Action<Form>[]>
            {
                ["API Profile Manager"] = new Action<Form>[]
                {
                    f => Press(f, "Add"),
                    f => Press(f, "Export..."),
                    f => Press(f, "Delete"),              // the only profile is selected
                    f => Press(f, "Import..."),
                    f => Press(f, "OK"),
                },
                ["Add API Profile"] = new Action<Form>[]
                {
                    f =>
                    {
                        // Index 1 is the name, 2 the base URL, 3 the model name, and the last box
                        // is the project keyword.
                        var boxes = Descendants(f).OfType<TextBox>().ToList();
                        boxes[1].Text = "Acme API";
                        // This address is never contacted here. The test only checks that it is
                        // copied into txtBaseUrl.
                        boxes[2].Text = "http://127.0.0.1:7/v1";
                        boxes[3].Text = "acme-model";
                        boxes.Last().Text = "acme";
                        Press(f, "OK");
                    }
                },
            };
            var shown = RunSettingsPage(export, answers, page =>
            {
                Click(page, "btnApiProfileManage");
                Assert.Contains("Acme API", ((ComboBox)Field(page, "cmbApiProfile")).Text); // bound by project name
                Assert.Equal("http://127.0.0.1:7/v1", ((TextBox)Field(page, "txtBaseUrl")).Text);
            });

            // Same sequence as the style-guide manager: export done, delete confirmed, import
            // strategy asked.
            Assert.Equal(new[] { "Done", "Confirm Deletion", "Import Strategy" }, shown);
            Assert.Contains("acme-model", File.ReadAllText(export));
            Assert.Contains("acme-model", File.ReadAllText(ApiProfileManager.ApiProfileConfigPath));
        }

        [Fact]
        public void Global_config_export_writes_a_file_that_import_reads_back_into_the_page()
        {
            string file = Path.Combine(NewDir(), "ai_helper_settings_test.json");
            // One OK answer serves both module-selection dialogs, keeping every module selected by
            // default.
            Action<Form>[] ok = { f => Press(f, "OK") };
            var answers = new Dictionary<string, Action<Form>[]>
            {
                ["Export Global Config - Module Selection"] = ok,
                ["Import Global Config - Module Selection"] = ok,
            };
            var shown = RunSettingsPage(file, answers, page =>
            {
                var fuzzy = (NumericUpDown)Field(page, "numFuzzyLowerBound");
                // 85 is exported and then overwritten with 70. Import must restore 85, which
                // proves the file round trip.
                fuzzy.Value = 85;
                Press(page, "Export Global Config...");
                fuzzy.Value = 70;
                Press(page, "Import Global Config...");
                Assert.Equal(85, fuzzy.Value);
            });

            Assert.Contains("\"FuzzyLowerBound\":85", File.ReadAllText(file));
            // Export reports Done, and import asks for a strategy before reporting Done.
            Assert.Equal(new[] { "Done", "Import Strategy", "Done" }, shown);
        }

        [Fact]
        public void Qa_settings_page_opens_the_first_run_guide()
        {
            // Steps are counted as labels whose text starts with "1. " to "7. ".
            int steps = 0;
            var answers = new Dictionary<string, Action<Form>[]>
            {
                ["First-run Setup Guide"] = new Action<Form>[] { f => { steps = Descendants(f).OfType<Label>().Count(l => Regex.IsMatch(l.Text, "^[1-7]\\. ")); Press(f, "Close"); } }
            };
            // No file dialog opens here, so filePath is null. The QA task's page is the one that
            // has the guide button.
            RunSettingsPage(null, answers, page =>
                Press(page, "First-Run Guide..."), typeof(AILLMQATask));
            Assert.Equal(7, steps);
        }

        // ---- rules ----

        [Fact]
        public void Editor_polish_refuses_an_empty_source_with_the_codes_own_message()
        {
            // The source is empty and no model server is started, so the action must stop before
            // sending anything.
            string path = WriteXliff(NewDir(), "refuse.xlf", Unit("1", "", "Hallo."));
            var editor = OpenInEditor(path);
            int callsBefore = UsageMeter.GetTodayEditorCalls();

            // Runs the action in process on segment index 0 and collects the message box captions.
            var boxes = RunEditorAction("IxdeVelCopilotPolish", editor, 0);

            // Exactly one box, "Notice", and the document is left unmodified.
            Assert.Equal(new[] { "Notice" }, boxes.ToArray());
            Assert.False(editor.Document.IsDirty);
            Assert.Equal(callsBefore, UsageMeter.GetTodayEditorCalls()); // nothing sent, no call counted
        }

        [Fact]
        public void Batch_routes_segments_to_tiers_by_match_percent()
        {
            using (var server = ModelServerProcess.Start())
            {
                string dir = NewDir();
                // The fourth argument adds match attributes: 100, 85 and 60 percent from the TM.
                // Unit 4 has none.
                string file = WriteXliff(dir, "tiers.xlf",
                    Unit("1", "One one.", "Eins eins.", " origin=\"tm\" percent=\"100\""),
                    Unit("2", "Two two.", "Zwei zwei.", " origin=\"tm\" percent=\"85\""),
                    Unit("3", "Three.", "Drei.", " origin=\"tm\" percent=\"60\""),
                    Unit("4", "Four.", "Vier."));

                // Traced: 100 goes to tier 1, 85 to tier 2 (at least 70), while 60 and the unit
                // with no match both fall in tier 3, giving 2.
                string report = LastReport(RunPolishTask(server, file), "tiers.xlf");
                Assert.Contains("Tier 1 (CM/PM/100%): 1", report);
                Assert.Contains("Tier 2 (Fuzzy ≥70%): 1", report);
                Assert.Contains("Tier 3 (No match <70%): 2", report);
            }
        }

        [Fact]
        public void Batch_keeps_paired_and_placeholder_tags_through_the_round_trip()
        {
            using (var server = ModelServerProcess.Start())
            {
                string dir = NewDir();
                // Unit 1 nests g tags and has an x placeholder. Unit 2 has an x-note marker. Each
                // target has a doubled word to remove.
                string file = WriteXliff(dir, "tags.xlf",
                    Unit("1", "Press <x id=\"2\"/> and <g id=\"3\">save <g id=\"4\">now</g></g>.", "Drücken Sie <x id=\"2\"/> und und <g id=\"3\">speichern <g id=\"4\">jetzt</g></g>."),
                    Unit("2", "Call <mrk mtype=\"x-note\">N</mrk> now.", "Rufen <mrk mtype=\"x-note\">N</mrk> Sie Sie an."));

                RunPolishTask(server, file);

                // With the revisions accepted: the polished text, every tag kept, none moved into a word.
                string accepted = AcceptRevisions(File.ReadAllText(file));
                Assert.Contains("<g id=\"3\">speichern <g id=\"4\">jetzt</g></g>.</target>", accepted);
                // The optional spaces allow whitespace on either side of the placeholder, which
                // the saved file writes as "<x id=\"2\" />".
                Assert.Matches("<target>Drücken Sie ?<x id=\"2\" /> ?und <g", accepted);
                Assert.Matches("<target>Rufen ?<mrk mtype=\"x-note\">N</mrk> ?Sie an\\.</target>", accepted); // later text stays outside the marker
            }
        }

        [Fact]
        public void Free_batch_cap_applies_per_file()
        {
            using (var server = ModelServerProcess.Start())
            {
                string dir = NewDir();
                // Twelve units, each with a doubled "Punkt" that every unit would need fixed.
                string big = WriteXliff(dir, "big.xlf", Enumerable.Range(1, 12).Select(i => Unit(i.ToString(), "Item " + i + ".", "Punkt Punkt " + i + ".")).ToArray());
                string small = WriteXliff(dir, "small.xlf", Enumerable.Range(1, 3).Select(i => Unit(i.ToString(), "Item " + i + ".", "Punkt Punkt " + i + ".")).ToArray());

                string shared = RunPolishTask(server, big, small);

                // The Free cap of 10 applies to each file: big gets 10 revisions and 2 are
                // skipped, while small gets all 3 because the count starts again.
                Assert.Equal(10, CountRevisedUnits(big));
                Assert.Equal(3, CountRevisedUnits(small));
                Assert.Contains("Feature-policy skipped: 2", LastReport(shared, "big.xlf"));
            }
        }

        [Theory]
        [InlineData("Acme Pharma 2024 Q3", "Auto", "", "sg-acme")]   // keyword contained, ignoring case
        [InlineData("Other project", "Auto", "", null)]              // no keyword hit: no profile
        [InlineData("Other project", "Manual", "sg-beta", "sg-beta")] // manual pick wins over binding
        [InlineData("ACME pharma", "Manual", "", null)]               // manual "none" is kept on purpose
        [InlineData("ACME pharma", "Manual", "sg-off", null)]         // disabled profile never resolves
        public void Style_guide_and_api_profile_bind_by_project_name(string project, string source, string manualId, string expectedId)
        {
            // Three profiles, one of them disabled, and a binding from the keyword "acme" to
            // sg-acme.
            var sg = new StyleGuideConfig
            {
                Profiles =
                {
                    new StyleGuideProfile { ClientId = "sg-acme", Name = "Acme", Tone = "formal", Rules = { "Use Sie" } },
                    new StyleGuideProfile { ClientId = "sg-beta", Name = "Beta" },
                    new StyleGuideProfile { ClientId = "sg-off", Name = "Off", IsEnabled = false }
                },
                Bindings = { new StyleGuideBindingRule { ProfileClientId = "sg-acme", ProjectKeywords = { "acme" } } }
            };
            var styleContext = StyleGuideManager.ResolveRuntimeContext(sg, project, "", manualId, source);
            // When nothing resolves, ClientId is the empty string rather than null.
            Assert.Equal(expectedId ?? "", styleContext.ClientId);
            Assert.Equal(source, styleContext.Source);
            if (expectedId == "sg-acme")
            {
                Assert.Contains("Use Sie", styleContext.Snippet);
                // Prefixing "\n" makes the first snippet line face the same check as the later
                // ones.
                Assert.DoesNotContain("\n[", "\n" + styleContext.Snippet); // would be dropped as an internal log line
                Assert.NotEqual("NA", styleContext.Hash);
            }

            // The API profiles reuse the same ids, so the same expected id covers both managers.
            var api = new ApiProfileConfig
            {
                Profiles =
                {
                    new ApiProfile { ProfileId = "sg-acme", Name = "Acme", BaseUrl = "http://127.0.0.1:1/v1", RequestTimeoutSeconds = 5 },
                    new ApiProfile { ProfileId = "sg-beta", Name = "Beta" },
                    new ApiProfile { ProfileId = "sg-off", Name = "Off", IsEnabled = false }
                },
                Bindings = { new ApiProfileBindingRule { ProfileId = "sg-acme", ProjectKeywords = { "acme" } } }
            };
            var apiContext = ApiProfileManager.ResolveRuntimeContext(api, project, "", manualId, source);
            Assert.Equal(expectedId ?? "", apiContext.ProfileId);
            Assert.Equal(source, apiContext.Source);
        }

        // ---- helpers ----

        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Reads a private instance field by reflection. A wrong name makes GetField return null
        /// and throws NullReferenceException.
        /// </summary>
        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, Private).GetValue(target);
        }

        private static void Press(Form form, string text)
        {
            // Uses the first button with that text and throws InvalidOperationException if the
            // form has none.
            Descendants(form).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        private static void Click(AbstractSettingsPage page, string buttonField)
        {
            ((Button)Field(page, buttonField)).PerformClick();
        }

        private static void Press(AbstractSettingsPage page, string text)
        {
            // Single requires exactly one button on the page with that text.
            Descendants((Control)page.GetControl()).OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Opens the settings page of task (AIBatchTask) for project "Acme Pharma 2026" in the host's dialog, runs body on it
        /// (it clicks the page's buttons) with the dialogs they open answered (AnswerDialogs), then closes it unsaved (the
        /// page's own save is tested above; the global settings file stays as it was). Returns the captions of the message boxes.
        /// </summary>
        private static List<string> RunSettingsPage(string filePath, Dictionary<string, Action<Form>[]> answers, Action<AbstractSettingsPage> body, Type task = null)
        {
            // The application is static and shared, so the previous one is kept and restored in
            // finally for other tests.
            var previous = ApplicationHost<SdlTradosStudioApplication>.Application;
            var studio = new SdlTradosStudioApplication();
            ApplicationHost<SdlTradosStudioApplication>.Application = studio;
            studio.GetController<ProjectsController>().CurrentProject = new FileBasedProject("Acme Pharma 2026", NewDir(), new Language("en-US"), new[] { new Language("de-DE") });
            try
            {
                return AnswerDialogs(answers, filePath, () =>
                {
                    // A new SettingsBundle is used, so the page starts from defaults rather than a
                    // saved project bundle.
                    using (var dialog = SettingsPageDialog.Create(task ?? typeof(AIBatchTask), new SettingsBundle()))
                    {
                        // The dialog is shown before body runs, so the page's controls exist. It
                        // is then closed without SaveAndClose.
                        dialog.Show();
                        body(dialog.Page);
                        dialog.Close();
                    }
                });
            }
            finally
            {
                ApplicationHost<SdlTradosStudioApplication>.Application = previous;
            }
        }

        private static string NewHome(string baseUrl)
        {
            string home = NewDir();
            // Writes the model settings into the Shared folder the child process uses under this
            // home.
            WriteModelSettings(Path.Combine(home, ".config", "IxdeVel", "Shared"), baseUrl);
            return home;
        }

        /// <summary>Runs the start program (host stand-in) with its own HOME; returns what it printed.</summary>
        private static string RunHost(string home, params string[] args)
        {
            // Every argument is quoted. "--exit-after 4" is always appended, so the host exits on
            // its own and ReadToEnd returns.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(BinDir, "TradosStudio.exe") }.Concat(args).Concat(new[] { "--exit-after", "4" }).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = home;
            // Asks mono to map file paths case-insensitively, as the host would on Windows.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var host = Process.Start(start))
            {
                // Output is read fully before waiting, for the same pipe reason as in the cache
                // clean-up test.
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output;
            }
        }

        private static string LastReport(string shared, string fileName)
        {
            string log = File.ReadAllText(Path.Combine(shared, "batch_report.txt"));
            // The last report for the file is used because the log may hold earlier runs. A
            // missing report fails with the file name.
            int at = log.LastIndexOf("[Batch Report] File: " + fileName, StringComparison.Ordinal);
            Assert.True(at >= 0, "no report for " + fileName);
            return log.Substring(at);
        }

        private static string AcceptRevisions(string xliff)
        {
            // Deleted runs are removed with their content, then inserted runs are unwrapped. The
            // lazy pattern ends each match at the nearest </mrk>.
            string withoutDeletes = System.Text.RegularExpressions.Regex.Replace(xliff, "<mrk mtype=\"x-delete\"[^>]*>.*?</mrk>", "");
            return System.Text.RegularExpressions.Regex.Replace(withoutDeletes, "<mrk mtype=\"x-insert\"[^>]*>(.*?)</mrk>", "$1");
        }

        private static int CountRevisedUnits(string path)
        {
            // Counts lines holding both a trans-unit and an x-delete. This assumes each unit is
            // written on one line, and a unit with several deletions counts once.
            return File.ReadAllLines(path).Count(line => line.Contains("<trans-unit") && line.Contains("x-delete"));
        }

        /// <summary>Runs AIHelperPolishTask from the start program over the files; returns the shared data folder of its HOME.</summary>
        private static string RunPolishTask(ModelServerProcess server, params string[] files)
        {
            string home = NewHome(server.BaseUrl);
            // One task run receives all the files as arguments, in the order given.
            string output = RunHost(home, new[] { "--run-task", "AIHelperPolishTask" }.Concat(files).ToArray());
            Assert.Contains("[host] task AIHelperPolishTask completed, 0 message(s)", output);
            // The host prints one "saved:" line per file written, so the count must equal the
            // number of files.
            Assert.Equal(files.Length, Regex.Matches(output, @"\[host\] saved: ").Count);
            return Path.Combine(home, ".config", "IxdeVel", "Shared");
        }
    }
}
