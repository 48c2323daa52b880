/*
 * Exercises the TM cleaning panel through UI tests. Each test builds a PanelHarness, which creates
 * a temporary .sdltm with four translation units, opens it in the host's TM view and shows the
 * panel in a form. Tests call the panel's non-public handlers by reflection through Call and read
 * its private fields through Get. They wait on asynchronous work with PumpUntil, which keeps the
 * WinForms message loop turning so that awaits resumed on the installed
 * WindowsFormsSynchronizationContext can finish. The harness points HOME and the storage-directory
 * variable at a per-test folder and restores them, along with the previous synchronization
 * context, in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using IxdeVel.Copilot.TradosStudio.TmCleaner.UI;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.StandIn;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Xunit;
using TmApp = IxdeVel.Copilot.TradosStudio.TmCleaner.Application;

namespace IxdeVel.Tests
{
    /// <summary>
    /// The TM Cleaner window. Free mode keeps it disabled; every other test works
    /// behind the licence gate by switching the panel's own feature flags on, as the gate would for
    /// a tm-cleaner licence, and drives the panel's handlers on a small .sdltm shown in the TM view.
    /// </summary>
    [Collection("TmUi")]
    public class TmUiTests
    {
        /// <summary>
        /// Starts the window from the add-in's ribbon action with the flags left off, then checks
        /// that the two keyboard shortcuts reach the panel even though it stays gated.
        /// </summary>
        [Fact]
        public void RibbonOpensTheDisabledWindowAndItsShortcutsReachThePanel()
        {
            // unlock: false leaves the feature flags untouched and skips Panel.Initialize, so the
            // panel only reaches the state the window itself sets up.
            using (var h = new PanelHarness(unlock: false))
            {
                // The add-in is loaded from the folder of the test assembly, so the action id and
                // the shortcuts below must be registered by the add-in found there.
                var addIn = AddInLoader.Load(Path.GetDirectoryName(typeof(TmUiTests).Assembly.Location));
                addIn.Actions.Single(a => a.Id == "IxdeVelCopilotTmCleanerWorkspace").Run();
                Form window = null;
                // The assignment inside the lambda keeps the matched form, so window is non-null
                // as soon as the wait ends.
                h.PumpUntil(() => (window = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "IxdeVel TM Cleaner")) != null);
                // The cast relies on the panel being the first control the window adds.
                var panel = (TmCleanerTmViewPartControl)window.Controls[0];
                var status = (Label)typeof(TmCleanerTmViewPartControl).GetField("_statusLabel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);
                try
                {
                    // The gated status names the missing entitlement; waiting for it guarantees
                    // that the gate has run before the shortcuts are sent.
                    h.PumpUntil(() => status.Text.Contains("tm-cleaner"));

                    // Each shortcut gets a 100 ms pump so that its handler and any status update
                    // run before the label is read.
                    addIn.FindShortcut(Keys.Control | Keys.Shift | Keys.A).Run();
                    PanelHarness.Pump(100);
                    var afterApply = status.Text;
                    addIn.FindShortcut(Keys.Control | Keys.Shift | Keys.I).Run();
                    PanelHarness.Pump(100);

                    // The Apply shortcut must replace the gate message, and the Ignore shortcut
                    // must change the status again, which shows that both shortcuts reached the
                    // panel.
                    Assert.DoesNotContain("tm-cleaner", afterApply);
                    Assert.NotEqual(afterApply, status.Text);
                    // Even after both shortcuts, Save must stay disabled in free mode.
                    Assert.False(((Button)typeof(TmCleanerTmViewPartControl).GetField("_saveButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel)).Enabled);
                }
                finally
                {
                    // Closing in finally keeps a failed assertion from leaving the window open for
                    // later tests in the "TmUi" collection.
                    window.Close();
                    PanelHarness.Pump(100);
                }
            }
        }

        /// <summary>
        /// Unit 1 has source "25" but target "52", so a local scan of the active row is expected to
        /// report it.
        /// </summary>
        [Fact]
        public void LocalScanOfTheCurrentPageReportsTheNumberMismatch()
        {
            using (var h = new PanelHarness())
            {
                h.LoadContext();
                h.Call("RunLocalQaForActiveRow");

                // PumpUntilFindings polls the finding store for up to its 30-second default until
                // a finding for unit 1 appears.
                var findings = h.PumpUntilFindings(f => f.TuId == "1");
                Assert.Contains(findings, f => f.TuId == "1" && string.Equals(f.Origin, "LocalQA", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The harness saves server.BaseUrl into the API config before the panel is created, so the
        /// audit calls that server.
        /// </summary>
        [Fact]
        public void LlmAuditOfTheCurrentScopeStoresTheModelVerdicts()
        {
            using (var server = ModelServerProcess.Start())
            using (var h = new PanelHarness(apiBaseUrl: server.BaseUrl))
            {
                h.LoadContext();
                h.Call("RunLlmAuditForCurrentScope");

                // The wait is 60 seconds here, and it accepts any finding whose Origin is not
                // "LocalQA".
                var findings = h.PumpUntilFindings(f => f.Origin != "LocalQA", 60);
                // Unit 2's target has a double space, so the expected suggestion is the same
                // sentence with a single space.
                Assert.Contains(findings, f => f.TuId == "2" && (f.Suggestion ?? string.Empty).Contains("Öffnen Sie die Datei."));
            }
        }

        /// <summary>
        /// Ignoring a finding both marks it Skipped and adds a learning-store record; withdrawing
        /// the pending entry must set it back to Open.
        /// </summary>
        [Fact]
        public void IgnoreAsFalsePositiveFillsTheLearningStoreAndUndoReopens()
        {
            using (var h = new PanelHarness())
            {
                var finding = h.LoadAndSelectFinding("1", "Der Preis beträgt 25 Euro.");

                h.IgnoreSelectedFinding();
                Assert.Equal(TmCleanerFindingStatus.Skipped, h.StoredFinding(finding.FindingKey).Status);
                h.Call("RefreshLearningStoreList");
                // The learning-store grid is refreshed explicitly before counting, so it must show
                // exactly the one record just added.
                Assert.Equal(1, h.Get<DataGridView>("_learningStoreGrid").Rows.Count);

                h.Call("WithdrawSelectedPending");
                Assert.Equal(TmCleanerFindingStatus.Open, h.StoredFinding(finding.FindingKey).Status);
            }
        }

        /// <summary>
        /// Queuing the same edit twice must leave a single pending change, not two.
        /// </summary>
        [Fact]
        public void EditedTargetIsQueuedAsOnePendingChange()
        {
            using (var h = new PanelHarness())
            {
                h.LoadContext();
                // After LoadContext the active row is unit 1, so the target box starts with its
                // "52" text.
                Assert.Equal("Der Preis beträgt 52 Euro.", h.Get<Control>("_targetTextBox").Text); // the active row of the TM view
                h.Get<Control>("_targetTextBox").Text = "Der Preis beträgt 25 Euro.";

                // The second identical call must replace or merge with the first; Assert.Single
                // below fails if it appends instead.
                h.Call("QueuePending", TmCleanerPendingAction.UpdateTarget);
                h.Call("QueuePending", TmCleanerPendingAction.UpdateTarget);

                var pending = Assert.Single(h.Pending());
                Assert.Equal("1", pending.TuId);
                Assert.Equal("Der Preis beträgt 25 Euro.", pending.Target);
            }
        }

        /// <summary>
        /// Follows a suggested fix from the pending queue through the local QA review and the write
        /// preview into the .sdltm file, and checks that a revision is logged.
        /// </summary>
        [Fact]
        public void AppliedSuggestionIsPreviewedWrittenToTheTmAndClosesTheFinding()
        {
            using (var h = new PanelHarness())
            {
                var finding = h.LoadAndSelectFinding("1", "Der Preis beträgt 25 Euro.");

                h.Call("ApplySelectedFindingFix");
                var pending = Assert.Single(h.Pending());
                Assert.Equal(TmCleanerPendingAction.UpdateTarget, pending.Action);
                // The reason prefix marks the pending change as coming from a one-click apply of a
                // finding.
                Assert.StartsWith("llm-oneclick-apply|", pending.Reason);

                // The new target "25" matches the source number, so the local QA review of the
                // pending change is expected to report Passed.
                h.Call("ReviewPendingWithLocalQa");
                Assert.Equal("Passed", h.Call("GetPendingReviewState", pending).ToString());
                // The confirmer must be armed before SavePending, because the preview dialog is
                // modal and would otherwise block this call; the timer keeps ticking inside the
                // dialog's message loop.
                h.ConfirmNextDialog();
                h.Call("SavePending");
                // Saving finishes asynchronously; the finding's change to Closed is the signal
                // that the write has completed.
                h.PumpUntil(() => h.StoredFinding(finding.FindingKey).Status == TmCleanerFindingStatus.Closed, 60);

                // ReadTarget opens the file anew, so this checks what was persisted rather than
                // the panel's cached page.
                Assert.Equal("Der Preis beträgt 25 Euro.", h.ReadTarget(1));
                Assert.Empty(h.Pending());
                Assert.NotEmpty(h.Get<TmApp.ITmCleanerRevisionService>("_revisionService").ListRevisions());
            }
        }

        [Fact]
        public void WritePreviewWithADeleteKeepsContinueDisabledUntilTheRiskBoxIsTicked()
        {
            // The dialog type is non-public, so it is looked up by its full name and built through
            // its non-public constructor.
            var dialogType = typeof(TmCleanerTmViewPartControl).Assembly.GetType("IxdeVel.Copilot.TradosStudio.TmCleaner.UI.TmCleanerWritePreviewDialog");
            // DeleteCount = 1 puts a delete in the preview, which is the case where the OK button
            // must wait for the risk box.
            var preview = new TmCleanerWritePreviewResult { TotalCount = 1, WritableCount = 1, DeleteCount = 1 };
            // The constructor arguments are the preview, a boolean flag and the "en-US" culture
            // name.
            using (var dialog = (Form)Activator.CreateInstance(dialogType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { preview, true, "en-US" }, null))
            {
                Func<string, object> field = name => dialogType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
                Assert.False(((Button)field("_okButton")).Enabled);
                ((CheckBox)field("_confirmRiskBox")).Checked = true;
                Assert.True(((Button)field("_okButton")).Enabled);
            }
        }

        /// <summary>
        /// Each row gives the category, origin, severity and sort filters plus the expected unit
        /// order. For example, LocalQA with TU ↓ keeps units 1 and 3 and orders them as 3,1, and a
        /// Severity sort gives High (2), Medium (1), Low (3).
        /// </summary>
        [Theory]
        [InlineData("All", "All", "All", "TU ↑", "1,2,3")]
        [InlineData("All", "LocalQA", "All", "TU ↓", "3,1")]
        [InlineData("All", "All", "High", "TU ↑", "2")]
        [InlineData("Numbers", "All", "All", "TU ↑", "1")]
        [InlineData("All", "All", "All", "Severity", "2,1,3")]
        public void FindingFiltersAndSortOrder(string category, string origin, string severity, string sort, string expectedTuIds)
        {
            var findings = new List<TmCleanerFinding>
            {
                new TmCleanerFinding { FindingKey = "a", TuId = "1", Origin = "LocalQA", Category = "Numbers", Severity = TmCleanerFindingSeverity.Medium },
                new TmCleanerFinding { FindingKey = "b", TuId = "2", Origin = "LLM", Category = "Accuracy", Severity = TmCleanerFindingSeverity.High },
                new TmCleanerFinding { FindingKey = "c", TuId = "3", Origin = "LocalQA", Category = "Spacing", Severity = TmCleanerFindingSeverity.Low }
            };
            // The static method is picked by name and by its seven parameters, so a different
            // overload with another parameter count is not chosen.
            var method = typeof(TmCleanerTmViewPartControl).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == "ApplyFindingFilters" && m.GetParameters().Length == 7);

            // The fourth and sixth filters are always "All", so only category, origin, severity
            // and sort vary between rows.
            var result = (List<TmCleanerFinding>)method.Invoke(null, new object[] { findings, category, origin, "All", severity, "All", sort });

            Assert.Equal(expectedTuIds, string.Join(",", result.Select(f => f.TuId)));
        }

        /// <summary>
        /// A finding with a queued fix is hidden from the list; withdrawing that change must show
        /// the finding again.
        /// </summary>
        [Fact]
        public void WithdrawingAPendingChangeShowsItsHiddenFindingAgain()
        {
            using (var h = new PanelHarness())
            {
                var finding = h.LoadAndSelectFinding("1", "Der Preis beträgt 25 Euro.");
                h.Call("ApplySelectedFindingFix");
                Assert.DoesNotContain(h.VisibleFindingKeys(), k => k == finding.FindingKey);

                var pendingList = h.Get<ListBox>("_pendingList");
                // The pending list fills asynchronously; the extra 200 ms lets any remaining UI
                // updates settle before the row is selected.
                h.PumpUntil(() => pendingList.Items.Count == 1);
                PanelHarness.Pump(200);
                // WithdrawSelectedPending acts on the list selection, so index 0 has to be
                // selected first.
                pendingList.SelectedIndex = 0;
                h.Call("WithdrawSelectedPending");

                Assert.Empty(h.Pending());
                Assert.Contains(h.VisibleFindingKeys(), k => k == finding.FindingKey);
            }
        }

        /// <summary>
        /// The settings form must save the model settings even without the feature flags, which is
        /// why the harness stays locked.
        /// </summary>
        [Fact]
        public void TmSettingsDialogSavesTheModelSettingsInFreeMode()
        {
            using (var h = new PanelHarness(unlock: false))
            {
                var formType = typeof(TmCleanerTmViewPartControl).Assembly.GetType("IxdeVel.Copilot.TradosStudio.TmCleaner.UI.TmCleanerSettingsForm");
                var form = (Form)Activator.CreateInstance(formType);
                Func<string, object> field = name => formType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                form.Show();
                ((TextBox)field("_baseUrlBox")).Text = "http://127.0.0.1:9/v1";
                ((TextBox)field("_modelBox")).Text = "stand-in-model";
                // The closer is armed before the save, so a message box opened during the save
                // gets dismissed instead of blocking the reflected call.
                h.CloseNextMessageBox();

                // The click handler is invoked directly with a null sender and empty event args.
                formType.GetMethod("SaveButtonOnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                // Saving with an OK result is expected to close and dispose the form; the wait
                // ends when that happens.
                h.PumpUntil(() => form.IsDisposed);

                // A fresh config service is used, so the asserted values must come from what was
                // persisted, not from the form.
                var saved = new TmCleanerApiConfigService().Load();
                Assert.Equal("http://127.0.0.1:9/v1", saved.BaseUrl);
                Assert.Equal("stand-in-model", saved.ModelName);
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
        }

        // ---- the remaining buttons ----

        [Fact]
        public void QaReportExportWritesTheFindingsWorkbookAndTheHealthReport()
        {
            using (var h = new PanelHarness())
            {
                // The seeded finding needs the loaded page, because SeedFinding takes the unit's
                // GUID and texts from it.
                h.LoadContext();
                h.SeedFinding("1", "Der Preis beträgt 25 Euro.");
                // The path has no extension; the assertion below expects the export to add
                // ".xlsx".
                var path = Path.Combine(h.Home, "qa-report");

                h.Call("ExportQaReportTo", path);

                Assert.True(new FileInfo(path + ".xlsx").Length > 0);
                // GetDirectories lists only subfolders of Storage, so the health report must be
                // written below a subfolder; files placed directly in Storage are not searched.
                var healthDir = Directory.GetDirectories(h.Storage, "*", SearchOption.AllDirectories)
                    .SelectMany(d => Directory.GetFiles(d)).ToList();
                Assert.Contains(healthDir, f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.ReadAllText(f).Contains("HealthScore"));
                Assert.Contains(healthDir, f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase));
            }
        }

        [Fact]
        public void RevisionHistoryAndLearningStoreExportsAreReadable()
        {
            using (var h = new PanelHarness())
            {
                // The ignored finding produces the single learning record that the JSON export
                // must contain.
                h.LoadAndSelectFinding("1", "Der Preis beträgt 25 Euro.");
                h.IgnoreSelectedFinding();
                ((TmApp.ITmCleanerRevisionService)h.Call("EnsureRevisionService")).AppendRevision(new TmCleanerRevisionEntry
                {
                    TuId = "2", Field = "target", OldValue = "Öffnen Sie die  Datei.", NewValue = "Öffnen Sie die Datei.", ChangedBy = "tester", Action = TmCleanerPendingAction.UpdateTarget
                });

                h.Call("ExportRevisionHistoryTo", Path.Combine(h.Home, "revisions.csv"));
                h.Call("ExportLearningStoreTo", Path.Combine(h.Home, "learning.json"));

                var csv = File.ReadAllBytes(Path.Combine(h.Home, "revisions.csv"));
                // The first three bytes must be the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, csv.Take(3).ToArray());
                Assert.Contains("Öffnen Sie die Datei.", System.Text.Encoding.UTF8.GetString(csv));
                // This text does not appear in the appended entry, so the export is expected to
                // add it for a change that only touches whitespace.
                Assert.Contains("Whitespace changed.", System.Text.Encoding.UTF8.GetString(csv));
                var learning = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(Path.Combine(h.Home, "learning.json")));
                Assert.Single(learning);
            }
        }

        [Fact]
        public void ImportedTermIsUsedByTheTerminologyRule()
        {
            using (var h = new PanelHarness())
            {
                h.LoadContext();
                var csv = Path.Combine(h.Home, "terms.csv");
                // The header plus two term rows; "price" requires "Kosten", while unit 1's target
                // uses "Preis", which gives the terminology rule something to report.
                File.WriteAllText(csv, "type,sourceTerm,requiredTargetTerms,forbiddenTargetTerms,note\nterm,window,Fenster,Schaufenster,\nterm,price,Kosten,,\n");

                h.Call("ImportGuideTermsFrom", csv);
                // Both data rows must be imported, and the header line must not be counted.
                Assert.Equal(2, h.Get<DataGridView>("_terminologyGrid").Rows.Count);
                h.Call("RunLocalQaForActiveRow");

                // Any RuleId containing "Term", compared case-insensitively, counts as a
                // terminology finding for unit 1.
                h.PumpUntilFindings(f => f.TuId == "1" && (f.RuleId ?? string.Empty).IndexOf("Term", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// Three unusable inputs: an empty learning-store file, plain text offered as a findings
        /// database, and broken JSON offered as a guide-terms file. Each must produce a status
        /// message and store nothing.
        /// </summary>
        [Theory]
        [InlineData("ImportLearningStoreFrom", "", "no learning records")]
        [InlineData("ImportLegacyFindingsFrom", "not a database", "historical findings failed")]
        [InlineData("ImportGuideTermsFrom", "{ broken", "Import failed")]
        public void UnusableImportFilesGiveAMessageAndChangeNothing(string importMethod, string content, string message)
        {
            using (var h = new PanelHarness())
            {
                h.LoadContext();
                // The same file name is used for every row; only the content and the import method
                // differ.
                var file = Path.Combine(h.Home, "import.json");
                File.WriteAllText(file, content);

                h.Call(importMethod, file);

                Assert.Contains(message, h.Get<Label>("_statusLabel").Text);
                // Both stores must stay empty, so a failed import cannot leave partial records
                // behind.
                Assert.Empty(h.StoredFindings());
                Assert.Empty(new TmCleanerFalsePositiveSqliteStore().ListRecords(10));
            }
        }

        [Fact]
        public void SelectedFindingShowsItsDetailAndIsLocatedInTheTmView()
        {
            using (var h = new PanelHarness())
            {
                // Unit 3's target says "Datei" and the suggestion says "Akte", so the diff box
                // shows the suggested word once it has rendered.
                var finding = h.LoadAndSelectFinding("3", "Speichern Sie die Akte.");
                h.PumpUntil(() => h.Get<RichTextBox>("_findingDiffBox").Text.Contains("Akte"));

                h.Call("LocateSelectedFindingInTm");
                // ActiveRowIndex is zero-based, so 2 is the third unit, the one the finding
                // belongs to.
                h.PumpUntil(() => h.View.ActiveSession.ActiveRowIndex == 2);

                // "double space" is the Reason that SeedFinding gives every seeded finding.
                Assert.Contains("double space", h.Get<TextBox>("_findingDetailTextBox").Text);
            }
        }

        [Fact]
        public void FindingAddedToTheLearningStoreIsSuppressedForTheTmLanguagePair()
        {
            using (var h = new PanelHarness())
            {
                var finding = h.LoadAndSelectFinding("2", "Öffnen Sie die Datei.");
                h.Call("AddSelectedFindingsToLearningStore");

                var store = (TmApp.ITmCleanerFalsePositiveStore)h.Call("EnsureFalsePositiveStore");
                // Suppression is looked up by TM path, finding, the harness's en-US to de-DE pair,
                // and "Generic".
                Assert.True(store.IsSuppressed(h.TmPath, finding, "en-US", "de-DE", "Generic"));
            }
        }

        /// <summary>
        /// Edits unit 2 straight through the TM API, outside the panel, and expects the panel's
        /// next refresh to record the change as a revision.
        /// </summary>
        [Fact]
        public void NativeEditInTheTmViewIsRecordedAsARevision()
        {
            using (var h = new PanelHarness())
            {
                h.LoadContext();
                var tm = new FileBasedTranslationMemory(h.TmPath);
                // PageUnits()[1] is the second unit of the page, unit 2 with the double space.
                var unit = tm.LanguageDirection.GetTranslationUnit(h.PageUnits()[1].ResourceId);
                unit.TargetSegment = new Sdl.LanguagePlatform.Core.Segment();
                unit.TargetSegment.Add("Öffnen Sie die Datei.");
                // The mask entry true selects that single unit for the update.
                tm.LanguageDirection.UpdateTranslationUnitsMasked(new[] { unit }, new[] { true });
                // The session refresh makes the TM view show the new target before the panel reads
                // its context.
                h.View.ActiveSession.Refresh();

                h.Call("RefreshFromStudioContext");
                var revisions = (TmApp.ITmCleanerRevisionService)h.Call("EnsureRevisionService");
                // The revision is written asynchronously, so the list is polled until unit 2's new
                // text appears.
                h.PumpUntil(() => revisions.ListRevisions().Any(x => x.TuId == "2" && x.NewValue == "Öffnen Sie die Datei."));
            }
        }

        [Fact]
        public void ResetSettingsRestoresTheDefaults()
        {
            using (var h = new PanelHarness())
            {
                // Both the UI value and the persisted config are changed from the defaults first,
                // so the reset has to restore both.
                h.Get<NumericUpDown>("_timeoutBox").Value = 300;
                new TmCleanerApiConfigService().Save(new TmCleanerApiConfig { TimeoutSeconds = 300, MaxRetries = 9 });

                h.Call("ResetInlineSettingsToDefaults");

                // A new TmCleanerApiConfig supplies the expected default values.
                var defaults = new TmCleanerApiConfig();
                var saved = new TmCleanerApiConfigService().Load();
                Assert.Equal(defaults.TimeoutSeconds, saved.TimeoutSeconds);
                Assert.Equal(defaults.MaxRetries, saved.MaxRetries);
                Assert.Equal(defaults.TimeoutSeconds, (int)h.Get<NumericUpDown>("_timeoutBox").Value);
            }
        }
    }

    /// <summary>The panel in a shown form, with the TM view of the host stand-in over a fresh .sdltm.</summary>
    internal sealed class PanelHarness : IDisposable
    {
        /// <summary>
        /// The previous HOME value, the previous storage-directory value and the previous
        /// synchronization context are kept so that Dispose can restore them.
        /// </summary>
        private readonly string _oldHome;
        private readonly string _oldStorage;
        private readonly SynchronizationContext _oldContext;

        public PanelHarness(bool unlock = true, string apiBaseUrl = null)
        {
            // A GUID in "N" format gives each harness its own folder, so tests share no files.
            Home = Path.Combine(Path.GetTempPath(), "tmui-" + Guid.NewGuid().ToString("N"));
            Storage = Path.Combine(Home, "storage");
            Directory.CreateDirectory(Storage);
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            _oldStorage = Environment.GetEnvironmentVariable("IXDEVEL_TM_CLEANER_STORAGE_DIR");
            // Both variables are set before anything creates a service, so every store and config
            // the panel opens resolves below Home.
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("IXDEVEL_TM_CLEANER_STORAGE_DIR", Storage);

            // The four units are: unit 1 with "25" in the source and "52" in the target, unit 2
            // with a double space, unit 3 whose target the tests take as unchanged, and unit 4
            // with a repeated word.
            TmPath = Path.Combine(Home, "small.sdltm");
            var tm = SdltmFile.Create(TmPath, "en-US", "de-DE", "Small");
            SdltmFile.AddTranslationUnit(tm, "The price is 25 euros.", "Der Preis beträgt 52 Euro.");
            SdltmFile.AddTranslationUnit(tm, "Open the file.", "Öffnen Sie die  Datei.");
            SdltmFile.AddTranslationUnit(tm, "Save the file.", "Speichern Sie die Datei.");
            SdltmFile.AddTranslationUnit(tm, "Close the window.", "Schließen Sie das das Fenster.");
            View = SdlTradosStudio.Application.GetController<TranslationMemoriesViewController>();
            View.Open(new FileBasedTranslationMemory(TmPath));

            if (apiBaseUrl != null)
            {
                // MaxRetries = 0 makes a failing model call fail once instead of retrying.
                new TmCleanerApiConfigService().Save(new TmCleanerApiConfig { BaseUrl = apiBaseUrl, ApiKey = "test-key", ModelName = "stand-in", MaxRetries = 0 });
            }

            // The panel's awaits resume on the WinForms message loop this harness pumps, as in the host.
            _oldContext = SynchronizationContext.Current;
            // The context is installed before the panel is constructed, so the panel's awaits
            // resume on the UI thread that Pump drives.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Panel = new TmCleanerTmViewPartControl();
            Form = new Form { Width = 1180, Height = 760 };
            Form.Controls.Add(Panel);
            Form.Show();
            // Without unlock, neither the flags nor Panel.Initialize are touched here.
            if (unlock)
            {
                // Behind the gate: the flags a licence with the tm-cleaner entitlement leaves on.
                var flags = Get<object>("_featureFlags");
                // The four flags are set by reflection on the panel's own flag object before
                // Initialize, so Initialize sees them switched on.
                foreach (var name in new[] { "EnableWorkspace", "EnableTmViewPartEnhancement", "EnableTmWriteService", "EnableLifecycleGuards" })
                {
                    flags.GetType().GetProperty(name).SetValue(flags, true);
                }

                Panel.Initialize();
                // The 300 ms pump lets the first asynchronous work started by Initialize run.
                Pump(300);
            }
        }

        public string Home { get; private set; }
        public string Storage { get; private set; }
        public string TmPath { get; private set; }
        public TranslationMemoriesViewController View { get; private set; }
        public TmCleanerTmViewPartControl Panel { get; private set; }
        public Form Form { get; private set; }

        /// <summary>
        /// The field must exist on TmCleanerTmViewPartControl; GetField returns null for an unknown
        /// name, and the following GetValue then throws.
        /// </summary>
        public T Get<T>(string field)
        {
            return (T)typeof(TmCleanerTmViewPartControl).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Panel);
        }

        public object Call(string method, params object[] args)
        {
            // The method is chosen by name and argument count only, taking the first match, so
            // overloads with the same count cannot be told apart.
            var m = typeof(TmCleanerTmViewPartControl).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            var result = m.Invoke(Panel, args);
            // The 50 ms pump lets short continuations and UI updates finish before the caller
            // asserts.
            Pump(50);
            return result;
        }

        /// <summary>A property of the panel's TM context snapshot (internal type).</summary>
        public T ContextValue<T>(string property)
        {
            var context = Get<object>("_context");
            // This returns default(T) until the panel has built a context.
            return context == null ? default(T) : (T)context.GetType().GetProperty(property).GetValue(context);
        }

        public List<TranslationUnit> PageUnits()
        {
            // An empty list stands in for a missing context, so callers can poll Count without a
            // null check.
            return ContextValue<List<TranslationUnit>>("ActivePageTranslationUnits") ?? new List<TranslationUnit>();
        }

        public void LoadContext()
        {
            Call("RefreshFromStudioContext");
            // The harness TM holds four units, so a count of 4 means the whole page has loaded.
            PumpUntil(() => PageUnits().Count == 4);
        }

        public TmCleanerFinding SeedFinding(string tuId, string suggestion)
        {
            // tuId is taken as a one-based position on the page, so "1" maps to PageUnits()[0];
            // this assumes the page lists units in file order.
            var unit = PageUnits()[int.Parse(tuId) - 1];
            var finding = new TmCleanerFinding
            {
                FindingKey = "seed-" + tuId,
                TuId = tuId,
                TuGuid = unit.ResourceId.Guid.ToString("D"),
                Source = unit.SourceSegment.ToString(),
                Target = unit.TargetSegment.ToString(),
                RuleId = "Spacing",
                Category = "Spacing",
                Origin = "LLM",
                Severity = TmCleanerFindingSeverity.Medium,
                Status = TmCleanerFindingStatus.Open,
                Reason = "double space",
                Suggestion = suggestion
            };
            // UpsertFinding writes the finding to the store; the cache invalidation and list
            // refresh that follow make the panel read it back.
            FindingService().UpsertFinding(finding);
            Call("InvalidateFindingCache");
            Call("RefreshFindingList");
            // The wait ends only when the list shows the seeded key, so SelectFinding can find it
            // right afterwards.
            PumpUntil(() => VisibleFindingKeys().Contains(finding.FindingKey));
            return finding;
        }

        /// <summary>Loads the TM view context, seeds an open finding on the unit and selects it in the list.</summary>
        public TmCleanerFinding LoadAndSelectFinding(string tuId, string suggestion)
        {
            LoadContext();
            var finding = SeedFinding(tuId, suggestion);
            SelectFinding(finding.FindingKey);
            return finding;
        }

        /// <summary>Ignores the selected finding as a false positive and writes the deferred change.</summary>
        public void IgnoreSelectedFinding()
        {
            Call("IgnoreSelectedFinding");
            // The ignore is written later, so it is flushed with up to five seconds to finish
            // before the caller reads the stores.
            Call("FlushDeferredMutations", TimeSpan.FromSeconds(5));
        }

        public void SelectFinding(string findingKey)
        {
            var list = Get<ListBox>("_findingList");
            for (var i = 0; i < list.Items.Count; i++)
            {
                // Each list item exposes the finding through a Finding property.
                var finding = (TmCleanerFinding)list.Items[i].GetType().GetProperty("Finding").GetValue(list.Items[i]);
                if (finding.FindingKey == findingKey)
                {
                    // The selection is cleared first, so only the matched item ends up selected
                    // even if the list allows several.
                    list.ClearSelected();
                    list.SetSelected(i, true);
                    Pump(50);
                    return;
                }
            }

            // Reaching this line means no listed item had the key.
            throw new InvalidOperationException("finding not listed: " + findingKey);
        }

        public List<string> VisibleFindingKeys()
        {
            // Items without a Finding property are skipped.
            return Get<ListBox>("_findingList").Items.Cast<object>()
                .Select(x => x.GetType().GetProperty("Finding"))
                .Where(p => p != null)
                .Select((p, i) => ((TmCleanerFinding)p.GetValue(Get<ListBox>("_findingList").Items[i])).FindingKey)
                .ToList();
        }

        public TmApp.ITmCleanerFindingService FindingService()
        {
            return (TmApp.ITmCleanerFindingService)Call("EnsureFindingService");
        }

        public List<TmCleanerFinding> StoredFindings()
        {
            return FindingService().ListFindings().ToList();
        }

        public TmCleanerFinding StoredFinding(string key)
        {
            // Single throws when the key is absent or appears more than once.
            return StoredFindings().Single(f => f.FindingKey == key);
        }

        public List<TmCleanerPendingChange> Pending()
        {
            return ((TmApp.ITmCleanerPendingService)Call("EnsurePendingService")).ListPending().ToList();
        }

        public List<TmCleanerFinding> PumpUntilFindings(Func<TmCleanerFinding, bool> match, int seconds = 30)
        {
            List<TmCleanerFinding> found = null;
            // found keeps the last list that was read, which is the one that satisfied the match.
            PumpUntil(() => (found = StoredFindings()).Any(match), seconds);
            return found;
        }

        public string ReadTarget(int tuId)
        {
            var tm = new FileBasedTranslationMemory(TmPath);
            // The token carries only the numeric id, with an empty GUID.
            var unit = tm.LanguageDirection.GetTranslationUnit(new PersistentObjectToken(tuId, Guid.Empty));
            return unit.TargetSegment.ToString();
        }

        /// <summary>Confirms the write-back preview dialog when it opens (risk box ticked, continue).</summary>
        public void ConfirmNextDialog()
        {
            // The WinForms timer ticks on the UI thread, so it keeps firing inside the modal
            // dialog's own message loop.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "TmCleanerWritePreviewDialog" && f.Visible);
                if (dialog == null)
                {
                    return;
                }

                // Stopping on the first match makes the handler act on one dialog only.
                timer.Stop();
                // Every check box in the dialog is ticked, including the risk box, so the accept
                // button becomes enabled before it is clicked.
                foreach (var box in TestSupport.Descendants(dialog).OfType<CheckBox>())
                {
                    box.Checked = true;
                }

                ((Button)dialog.AcceptButton).PerformClick();
            };
            timer.Start();
        }

        /// <summary>Closes the next message box (its OK) when it opens.</summary>
        public void CloseNextMessageBox()
        {
            // This works like ConfirmNextDialog, but it matches forms by the type name
            // "MessageBoxForm" and just closes them.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box != null)
                {
                    timer.Stop();
                    box.Close();
                }
            };
            timer.Start();
        }

        public void PumpUntil(Func<bool> condition, int seconds = 30)
        {
            // The condition is checked before the first pump, so a condition that already holds
            // returns at once.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    // The status label text is added to the message to show what the panel last
                    // reported.
                    throw new TimeoutException("condition not met; status: " + Get<Label>("_statusLabel").Text);
                }

                Pump(50);
            }
        }

        public static void Pump(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // The do-while runs DoEvents at least once, even when milliseconds is 0.
            do
            {
                System.Windows.Forms.Application.DoEvents();
                // The 10 ms sleep keeps the loop from spinning flat out between message batches.
                Thread.Sleep(10);
            }
            while (DateTime.UtcNow < end);
        }

        public void Dispose()
        {
            try
            {
                // Closing the form ends the panel's UI; the short pump that follows handles any
                // messages the close leaves queued.
                Form.Close();
                Form.Dispose();
                Pump(50);
            }
            finally
            {
                // The finally block restores the saved values even if closing the form throws, so
                // a failure here does not leak into the next test.
                Environment.SetEnvironmentVariable("HOME", _oldHome);
                Environment.SetEnvironmentVariable("IXDEVEL_TM_CLEANER_STORAGE_DIR", _oldStorage);
                SynchronizationContext.SetSynchronizationContext(_oldContext);
            }
        }
    }
}
