/*
 * Tests the TM cleaner engine directly against small .sdltm files that MakeTm builds fresh for
 * each test, with eight known units. The areas covered are LLM audits and full-TM runs through
 * TmCleanerTaskCoordinator, local QA rules, the write-back chain (preview, lock, backup, save,
 * report), workspace persistence, ignored findings and guide-term import. The static constructor
 * fixes one storage folder in Root before any test runs, and the tests look under it for
 * checkpoints and the findings database. Tests that use the default stores therefore share saved
 * API settings and terminology. ReadUnits reads the file back after each change, Update turns a
 * read unit into a pending change, and Run blocks until a queued coordinator task has finished.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using Newtonsoft.Json;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.StandIn;
using Xunit;

namespace IxdeVel.Tests
{
    /// <summary>
    /// TM Cleaner engine. Its jobs sit behind the tm-cleaner entitlement, which nothing
    /// grants, so they are called directly here on small .sdltm files made through the TM stand-in.
    /// Storage goes to IXDEVEL_TM_CLEANER_STORAGE_DIR (a temporary folder); the LLM tests start the
    /// ModelServer stand-in (ModelServer.exe beside the test assembly) on a free loopback port.
    /// </summary>
    public class TmEngineTests
    {
        /// <summary>
        /// Storage folder for the whole test class. Tests read its Checkpoints and Findings
        /// subfolders to confirm what the jobs wrote.
        /// </summary>
        private static readonly string Root;

        /// <summary>
        /// Runs once, before the first test touches the class. If IXDEVEL_TM_CLEANER_STORAGE_DIR is
        /// unset or only whitespace, a new temporary path is made and written back into the process
        /// environment. That way the engine code reading the same variable and the assertions here
        /// agree on one folder. A configured folder is used as given, and CreateDirectory does
        /// nothing if it already exists.
        /// </summary>
        static TmEngineTests()
        {
            var configured = Environment.GetEnvironmentVariable("IXDEVEL_TM_CLEANER_STORAGE_DIR");
            if (string.IsNullOrWhiteSpace(configured))
            {
                // The "N" format gives 32 hex digits with no hyphens, so each test process gets
                // its own folder name.
                configured = Path.Combine(Path.GetTempPath(), "tme-store-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("IXDEVEL_TM_CLEANER_STORAGE_DIR", configured);
            }

            Directory.CreateDirectory(configured);
            Root = configured;
        }

        // ---- jobs (their UI route is in TmUiTests; here what that route does not reach) ----

        [Fact]
        public void Llm_audit_tests_the_connection_and_passes_a_sound_unit()
        {
            // The model server process lives only for this block and is disposed at its end, so
            // the saved BaseUrl points at a port that is free afterwards.
            using (var server = ModelServerProcess.Start())
            {
                var config = SaveApiConfig(server.BaseUrl);
                // The audit service is given its own false-positive store here. The next tests use
                // the constructor without one.
                var llm = new TmCleanerLlmAuditService(new TmCleanerFalsePositiveSqliteStore());

                // .Result blocks until the task completes. A failure surfaces as an
                // AggregateException and fails the test.
                var probe = llm.TestConnectionAsync(config, CancellationToken.None).Result;
                var clean = llm.AuditAsync(Item("4", "Close the window.", "Schließen Sie das Fenster."), config, MakeTm(), CancellationToken.None).Result;

                Assert.Contains("HTTP 200", probe);
                // A null result from AuditAsync is what the test takes as "no problem found" for
                // the sound unit 4.
                Assert.Null(clean);
            }
        }

        [Fact]
        public void Full_tm_llm_run_writes_a_checkpoint_and_resumes_after_it()
        {
            // The TM path is created before the server starts, so its unique folder name can later
            // pick out this run's checkpoint.
            var tmPath = MakeTm();
            using (var server = ModelServerProcess.Start())
            using (var coordinator = new TmCleanerTaskCoordinator(new TmCleanerLlmAuditService(), null, LocalQa(tmPath), null))
            {
                // The saved config sets FullTmBatchSize to 2, so a three-unit run spans more than
                // one model request.
                SaveApiConfig(server.BaseUrl);

                // Starting from the beginning with the arguments 0 and 3 stops after three units.
                // The expectations show CompletedCount 3 and ResumeAfterTuId 3, and only TU 3, the
                // doubled-space target, is reported.
                var first = Run(coordinator, () => coordinator.EnqueueFullTmAudit(tmPath, TmCleanerFullTmStartMode.StartFromBeginning, 0, 3));
                // The Checkpoints folder is shared with every other test, so the file for this run
                // is chosen by the name of this TM's unique folder. Single also fails the test if
                // no checkpoint, or more than one, mentions it.
                var checkpoint = Directory.GetFiles(Path.Combine(Root, "Checkpoints"), "fulltm-llm-*.json")
                    .Select(File.ReadAllText)
                    .Single(x => x.IndexOf(Path.GetFileName(Path.GetDirectoryName(tmPath)), StringComparison.OrdinalIgnoreCase) >= 0);
                // Auto mode resumes after the checkpoint, so the second run covers units 4 to 8,
                // and of these only TU 8 is reported. If it restarted from the beginning, TU 3
                // would appear again.
                var second = Run(coordinator, () => coordinator.EnqueueFullTmAudit(tmPath, TmCleanerFullTmStartMode.Auto));

                Assert.Equal(new[] { "3" }, first.Select(x => x.TuId));
                // Spaces are stripped first, so the check matches whether the JSON was written
                // indented ("CompletedCount": 3) or compact.
                Assert.Contains("\"CompletedCount\":3", checkpoint.Replace(" ", string.Empty));
                Assert.Contains("\"ResumeAfterTuId\":3", checkpoint.Replace(" ", string.Empty));
                Assert.Equal(new[] { "8" }, second.Select(x => x.TuId));
            }
        }

        [Fact]
        public void Full_tm_local_qa_checks_the_whole_tm_again_after_a_complete_run()
        {
            var tmPath = MakeTm();
            using (var coordinator = new TmCleanerTaskCoordinator(new TmCleanerLlmAuditService(), null, LocalQa(tmPath), null))
            {
                // The first run covers every unit and so leaves no point to resume from.
                var first = Run(coordinator, () => coordinator.EnqueueFullTmLocalQaAudit(tmPath, TmCleanerFullTmStartMode.StartFromBeginning));
                // With nothing left to resume, Auto begins again at the first unit. That is why TU
                // 2's mismatch (25 in the source, 52 in the target) is reported a second time.
                var second = Run(coordinator, () => coordinator.EnqueueFullTmLocalQaAudit(tmPath, TmCleanerFullTmStartMode.Auto));

                Assert.Contains(first, x => x.TuId == "2" && x.RuleId == "NumberMismatch");
                Assert.Contains(second, x => x.TuId == "2" && x.RuleId == "NumberMismatch");
            }
        }

        [Fact]
        public void Write_refuses_an_update_that_duplicates_another_unit_found_in_the_sdltm()
        {
            // TU 6 shares the source "Close the window." with TU 4 and TU 5 but has a different
            // target.
            var tmPath = MakeTm();
            var unit = ReadUnits(tmPath).Single(x => x.TuId == "6");

            // Giving TU 6 TU 4's exact target would make it a copy of an existing unit. The save
            // is refused, and the reason names TU 4.
            var result = new TmCleanerTmWriteService().Save(tmPath, new[] { Update(unit, "Schließen Sie das Fenster.") }, "alice");

            Assert.Equal(0, result.SavedCount);
            Assert.Contains("existing TU 4|", result.SkippedItems.Single().ReasonDetail);
            // After the refused save, TU 6 still holds its original target.
            Assert.Equal("Fenster schließen.", ReadUnits(tmPath).Single(x => x.TuId == "6").Target);

            // a duplicate whose text holds a double space is found too
            var nine = SdltmFile.AddTranslationUnit(new FileBasedTranslationMemory(tmPath), "Open the file.", "Datei öffnen.");
            // The new target is TU 3's stored target byte for byte, double space included. The
            // expected reason therefore names TU 3.
            var spaced = new TmCleanerTmWriteService().Save(tmPath, new[] { Update(ReadUnits(tmPath).Single(x => x.TuId == nine.Id.ToString()), "Öffnen Sie die  Datei.") }, "alice");
            Assert.Equal(0, spaced.SavedCount);
            Assert.Contains("existing TU 3|", spaced.SkippedItems.Single().ReasonDetail);
        }

        [Fact]
        public void Write_refuses_an_edit_that_keeps_one_text_equivalent_tag_and_types_the_other()
        {
            var tmPath = MakeTm();
            var tm = new FileBasedTranslationMemory(tmPath);
            // Both segments carry two standalone tags with text equivalents: Ctrl and Alt in the
            // source, Strg and Alt in the target. The typed edit below can then keep one tag and
            // replace the other with plain text.
            var added = SdltmFile.AddTranslationUnit(
                tm,
                Seg(tm.LanguageDirection.SourceLanguage, "Press ", new Tag(TagType.Standalone, "1", 1) { TextEquivalent = "Ctrl" }, " and ", new Tag(TagType.Standalone, "2", 2) { TextEquivalent = "Alt" }, "."),
                Seg(tm.LanguageDirection.TargetLanguage, "Drücken Sie ", new Tag(TagType.Standalone, "1", 1) { TextEquivalent = "Strg" }, " und ", new Tag(TagType.Standalone, "2", 2) { TextEquivalent = "Alt" }, "."));
            // The added unit is looked up by the id that AddTranslationUnit returned, since its
            // position in the list is not fixed.
            var unit = ReadUnits(tmPath).Single(x => x.TuId == added.Id.ToString());

            // the kept marker's text-equiv attribute must not be taken for the typed text "Strg"
            var result = new TmCleanerTmWriteService().Save(tmPath, new[] { Update(unit, "Drücken Sie zusammen <1 text-equiv=\"Strg\"/> und Alt.") }, "alice");

            // Tag 1 is kept as a marker, but "Alt" is typed in place of tag 2, so the edit loses a
            // tag. Nothing is saved.
            Assert.Equal(0, result.SavedCount);
            // The stored target is compared against the value read before the save, which confirms
            // that the refused edit changed nothing.
            Assert.Equal(unit.Target, ReadUnits(tmPath).Single(x => x.TuId == unit.TuId).Target);
        }

        [Fact]
        public void Writeback_previews_locks_backs_up_saves_and_reports()
        {
            var tmPath = MakeTm();
            // The index lookups below rely on the forward iterator returning units in id order, so
            // units[i] is TU i+1.
            var units = ReadUnits(tmPath);
            // Three operations. TU 2 gets the corrected number, TU 7 gets back the tag pair its
            // source has, and TU 5, an exact duplicate of TU 4, is deleted.
            var ops = new List<TmCleanerPendingChange>
            {
                Update(units[1], "Stellen Sie den Wert auf 25 mm ein."),
                Update(units[6], "Drücken Sie <1>Start</1>."),
                new TmCleanerPendingChange { TuId = "5", TuGuid = units[4].TuGuid, Action = TmCleanerPendingAction.Delete, OriginalSource = units[4].Source, OriginalTarget = units[4].Target }
            };
            var locks = new TmCleanerTmLockService();

            // The preview is built with an empty dictionary as its third argument.
            var preview = new TmCleanerWritePreviewService().BuildPreview(tmPath, ops, new Dictionary<string, string>());
            // The lock is held under session id "report-1". The same id must be given to Release
            // at the end.
            var acquired = locks.TryAcquire(tmPath, "alice", "1.0", "report-1");
            // The backup is taken before any write, so the full copy holds the TM as it was before
            // the save.
            var backup = new TmCleanerBackupService().CreateBackup(tmPath, ops, "1.0", "alice");
            // Blocked rows are dropped before saving. WritableCount is 3, so none are blocked and
            // all three operations reach Save.
            var writable = preview.Rows.Where(x => x.RiskLevel != TmCleanerWriteRiskLevel.Blocked).Select(x => x.Operation).ToList();
            // Save can still reject an operation that passed the preview. Here the TU 7 update is
            // skipped while the TU 2 update and the delete go through.
            var result = new TmCleanerTmWriteService().Save(tmPath, writable, "alice");
            // A Guid suffix keeps the report id unique, because the report store is shared across
            // runs.
            var report = new TmCleanerWritebackReportService().SaveReport(new TmCleanerWritebackReport
            {
                ReportId = "report-1-" + Guid.NewGuid().ToString("N"),
                TmPath = tmPath,
                ChangedBy = "alice",
                BackupFilePath = backup.BackupFilePath,
                BackupManifestPath = backup.ManifestPath,
                BackupMode = backup.BackupMode,
                HasFullBackup = backup.IsFullBackup,
                IsSuccess = true,
                PreviewRows = preview.Rows,
                Operations = writable,
                Result = result
            });
            // Releasing with the owning session id removes the lock file.
            var released = locks.Release(tmPath, "report-1", false);

            // The delete is rated High risk but is still writable.
            Assert.Equal(3, preview.WritableCount);
            Assert.Equal(TmCleanerWriteRiskLevel.High, preview.Rows.Single(x => x.Action == TmCleanerPendingAction.Delete).RiskLevel);
            Assert.True(acquired.Success);
            Assert.True(backup.Success && backup.IsFullBackup && File.Exists(backup.BackupFilePath));
            Assert.Equal(1, result.SavedCount);
            Assert.Equal(1, result.DeletedCount);
            Assert.Equal("7", result.SkippedItems.Single().TuId);
            var after = ReadUnits(tmPath);
            Assert.Equal("Stellen Sie den Wert auf 25 mm ein.", after.Single(x => x.TuId == "2").Target);
            Assert.DoesNotContain(after, x => x.TuId == "5");
            // TU 7's target is unchanged, confirming the skipped update was never written.
            Assert.Equal("Drücken Sie Start.", after.Single(x => x.TuId == "7").Target);
            Assert.True(report.Success && File.Exists(report.JsonPath) && File.Exists(report.XlsxPath));
            Assert.True(released);
            // The lock is kept as a sidecar file next to the TM, named after it.
            Assert.False(File.Exists(tmPath + ".tmcleaner.lock.json"));
        }

        [Fact]
        public void Failed_write_verification_restores_the_original_unit()
        {
            var tmPath = MakeTm();
            // The TM stores something other than what was written whenever the new target holds
            // the word CORRUPTME, so the write service's re-read after the update fails.
            Sql(tmPath, "CREATE TRIGGER tme_mangle AFTER UPDATE OF target_segment ON translation_units WHEN NEW.target_segment LIKE '%CORRUPTME%' BEGIN UPDATE translation_units SET target_segment = replace(NEW.target_segment, 'CORRUPTME', 'garbled') WHERE id = NEW.id; END;");
            var unit = ReadUnits(tmPath).Single(x => x.TuId == "4");

            // The trigger installed above replaces CORRUPTME with "garbled" right after the
            // update. The value read back then differs from what was written.
            var result = new TmCleanerTmWriteService().Save(tmPath, new[] { Update(unit, "Schließen Sie CORRUPTME das Fenster.") }, "alice");

            Assert.Equal(0, result.SavedCount);
            // The skip reason shows the write service detected the mismatch and put the original
            // unit back.
            Assert.Contains("Original TU restored", result.SkippedItems.Single().ReasonDetail);
            // The target read back is the original text, neither the edit nor the garbled version.
            Assert.Equal("Schließen Sie das Fenster.", ReadUnits(tmPath).Single(x => x.TuId == "4").Target);
        }

        [Fact]
        public void Ignored_finding_is_left_out_of_the_next_local_scan()
        {
            var tmPath = MakeTm();
            var store = new TmCleanerFalsePositiveSqliteStore();
            // The QA service and the test share the same store instance, so a finding recorded as
            // ignored through the store affects this service's next scan.
            var qa = LocalQa(tmPath, store);
            var item = Item("2", "Set the value to 25 mm.", "Stellen Sie den Wert auf 52 mm ein.");
            // The first scan must produce the number mismatch (25 in the source, 52 in the
            // target).
            var finding = qa.Inspect(item).Single(x => x.RuleId == "NumberMismatch");

            // The finding is recorded against this TM path, the en-US/de-DE pair and the "Generic"
            // domain, which is the same domain LocalQa passes to the service.
            store.RecordIgnoredFinding(tmPath, finding, "en-US", "de-DE", "Generic");

            // The same item, scanned again, no longer yields NumberMismatch.
            Assert.DoesNotContain(qa.Inspect(item), x => x.RuleId == "NumberMismatch");
        }

        [Fact]
        public void Workspace_state_and_findings_are_read_back_by_a_new_session()
        {
            var tmPath = MakeTm();
            var findings = LocalQa(tmPath).Inspect(Item("2", "Set the value to 25 mm.", "Stellen Sie den Wert auf 52 mm ein."));
            var state = new TmCleanerWorkspaceStateService();
            // The workspace is keyed by TM path and user name, and the second session below opens
            // it with the same pair.
            state.UseWorkspace(tmPath, "alice");
            state.UpsertFindings(findings);
            state.AddPending(new TmCleanerPendingChange { TuId = "2", Action = TmCleanerPendingAction.UpdateTarget, Target = "Stellen Sie den Wert auf 25 mm ein." });
            state.AppendRevision(new TmCleanerRevisionEntry { TuId = "2", Field = "Target", OldValue = "52", NewValue = "25", ChangedBy = "alice" });
            // Flush is called before a second instance opens the workspace, the point at which the
            // test expects everything to be on disk.
            state.Flush();

            // A separate instance stands for a new session, so anything it reads must have come
            // from storage rather than from the first instance's memory.
            var reread = new TmCleanerWorkspaceStateService();
            reread.UseWorkspace(tmPath, "alice");

            Assert.Equal("Stellen Sie den Wert auf 25 mm ein.", reread.ListPending().Single().Target);
            Assert.Equal("25", reread.ListRevisions().Single().NewValue);
            // Both key lists are sorted, so the comparison does not depend on the order in which
            // findings were stored.
            Assert.Equal(findings.Select(x => x.FindingKey).OrderBy(x => x), reread.ListFindingsByTu("2").Select(x => x.FindingKey).OrderBy(x => x));
            // The findings database sits under Root/Findings, the folder fixed in the static
            // constructor.
            Assert.True(File.Exists(Path.Combine(Root, "Findings", "tmcleaner-findings.sqlite")));
        }

        [Fact]
        public void Health_report_counts_findings_by_severity_and_status()
        {
            var tmPath = MakeTm();
            // Local QA findings for TU 2 are combined with one hand-made finding that is both Low
            // severity and Closed.
            var findings = LocalQa(tmPath).Inspect(Item("2", "Set the value to 25 mm.", "Stellen Sie den Wert auf 52 mm ein.")).ToList();
            findings.Add(new TmCleanerFinding { TuId = "3", RuleId = "Style", Severity = TmCleanerFindingSeverity.Low, Status = TmCleanerFindingStatus.Closed });

            // The call passes 8, the fixture's unit count, with the scope label and TM path,
            // followed by the values 1 and 0.
            var summary = new TmHealthReportService().BuildSummary(findings, 8, "Full TM", tmPath, 1, 0);

            Assert.Equal(findings.Count, summary.FindingCount);
            // LowCount is 1 only because none of TU 2's local findings is Low, so the hand-made
            // one is the single Low entry.
            Assert.Equal(1, summary.LowCount);
            Assert.Equal(1, summary.ClosedCount);
        }

        [Fact]
        public void Guide_term_import_adds_then_updates_the_same_entries()
        {
            // The CSV has a header and two rows: a style-guide row with id tme-style and a term
            // row with id tme-window.
            var csv = Path.Combine(TestSupport.NewDir(), "terms.csv");
            File.WriteAllText(csv, "type,id,name,content,locale,domain,enabled,sourceTerm,requiredTargetTerms,forbiddenTargetTerms,note\nstyle,tme-style,Tone,Use formal Sie,de-DE,UI,true,,,,\nterm,tme-window,,,,,true,window,Fenster,Window,UI term\n");
            var store = new TmCleanerGuideTermConfigStore();

            // The rule theory upserts tme-window into the same default store, so depending on test
            // order the term is either added or updated. Only the sum is checked.
            var first = store.ImportIncremental(csv);
            // Importing the same file again matches both rows by id: the term is updated, and no
            // term or style guide is added.
            var second = store.ImportIncremental(csv);

            Assert.Equal(1, first.AddedTerms + first.UpdatedTerms);
            Assert.Equal(1, second.UpdatedTerms);
            Assert.Equal(0, second.AddedTerms + second.AddedStyleGuides);

            // a stored file that can't be read is not replaced by the next import
            var stored = Path.Combine(TestSupport.NewDir(), "terms.json");
            // The JSON is cut off before its closing "]}", so it cannot be parsed.
            var truncated = "{\"Terminology\":[{\"Id\":\"keep\",\"SourceTerm\":\"door\",\"RequiredTargetTerms\":\"Tür\"}";
            File.WriteAllText(stored, truncated);
            // The import throws instead of treating the unreadable file as empty.
            Assert.ThrowsAny<Exception>(() => new TmCleanerGuideTermConfigStore(stored).ImportIncremental(csv));
            // The file keeps its truncated content byte for byte, so the earlier entry is not
            // overwritten.
            Assert.Equal(truncated, File.ReadAllText(stored));
        }

        // ---- rules the jobs rest on ----

        [Theory]
        [InlineData("EmptyTarget", "Click Save.", "", true)]
        [InlineData("EmptyTarget", "Click Save.", "Klicken Sie auf Speichern.", false)]
        [InlineData("SourceEqualsTarget", "请保存文件后再关闭窗口。", "请保存文件后再关闭窗口。", true)]
        [InlineData("SourceEqualsTarget", "请保存文件后再关闭窗口。", "Save the file before closing the window.", false)]
        [InlineData("SourceEqualsTarget", "Save the file before closing the window.", "Save the file before closing the window.", true)]
        [InlineData("NumberMismatch", "Set 25 items.", "Legen Sie 52 Elemente fest.", true)]
        [InlineData("NumberMismatch", "Set 25 items.", "Legen Sie 25 Elemente fest.", false)]
        [InlineData("NumberMismatch", "Set 3,5 mm.", "Stellen Sie 3,7 mm ein.", true)]
        [InlineData("DateMismatch", "Due on 2024-05-01 at noon.", "Fällig am 2024-06-01 mittags.", true)]
        [InlineData("DateMismatch", "Due on 2024-05-01 at noon.", "Fällig am 2024-05-01 mittags.", false)]
        [InlineData("OperatorConsistency", "Keep it >= 5 units.", "Halten Sie es <= 5 Einheiten.", true)]
        [InlineData("OperatorConsistency", "Keep it >= 5 units.", "Halten Sie es >= 5 Einheiten.", false)]
        [InlineData("CurrencyAmountConsistency", "It costs $20 today.", "Es kostet €20 heute.", true)]
        [InlineData("CurrencyAmountConsistency", "It costs $20 today.", "Es kostet $20 heute.", false)]
        [InlineData("CurrencyAmountConsistency", "It costs €12,50 today.", "Es kostet €12,90 heute.", true)]
        [InlineData("UnitConsistency", "Length is 5 cm overall.", "Die Länge beträgt 5 mm insgesamt.", true)]
        [InlineData("UnitConsistency", "Length is 5 cm overall.", "Die Länge beträgt 5 cm insgesamt.", false)]
        [InlineData("UrlEmailConsistency", "Visit https://example.com now.", "Besuchen Sie https://example.org jetzt.", true)]
        [InlineData("UrlEmailConsistency", "Visit https://example.com now.", "Besuchen Sie https://example.com jetzt.", false)]
        [InlineData("FilePathMismatch", "Open C:\\Data\\a.txt now.", "Öffnen Sie C:\\Data\\b.txt jetzt.", true)]
        [InlineData("FilePathMismatch", "Open https://example.com/docs/a now.", "Öffnen Sie https://example.org/docs/b jetzt.", false)]
        [InlineData("VariablePlaceholderConsistency", "Hello {name}, welcome.", "Hallo {nom}, willkommen.", true)]
        [InlineData("VariablePlaceholderConsistency", "Hello {name}, welcome.", "Hallo {name}, willkommen.", false)]
        [InlineData("TagConsistency", "Press <1>Save</1> now.", "Drücken Sie jetzt Speichern.", true)]
        [InlineData("TagConsistency", "Press <1>Save</1> now.", "Drücken Sie jetzt <1>Speichern</1>.", false)]
        [InlineData("Terminology", "Close the window.", "Schließen Sie das Window.", true)]
        [InlineData("Terminology", "Close the window.", "Schließen Sie das Fenster.", false)]
        [InlineData("CaseConsistency", "Connect the USB cable.", "Schließen Sie das Kabel an.", true)]
        [InlineData("CaseConsistency", "Connect the USB cable.", "Schließen Sie das USB-Kabel an.", false)]
        [InlineData("PunctuationConsistency", "Is it done?", "Ist es  fertig?", true)]
        [InlineData("PunctuationConsistency", "Is it  done?", "Ist es  fertig?", false)]
        [InlineData("BracketConsistency", "Use the tool (see manual).", "Verwenden Sie das Werkzeug (siehe Handbuch.", true)]
        [InlineData("BracketConsistency", "Use the tool (see manual).", "Verwenden Sie das Werkzeug (siehe Handbuch).", false)]
        [InlineData("BracketConsistency", "Click “Save” now.", "Klicken Sie jetzt auf „Speichern“.", false)]
        [InlineData("DrugDoseConsistency", "Give 5 mg daily.", "Geben Sie täglich 50 mg.", true)]
        [InlineData("DrugDoseConsistency", "Give 5 mg daily.", "Geben Sie täglich 5 mg.", false)]
        [InlineData("RegulationNumberConsistency", "See ISO 9001 for details.", "Siehe ISO 9002 für Details.", true)]
        [InlineData("RegulationNumberConsistency", "See ISO 9001 for details.", "Siehe ISO 9001 für Details.", false)]
        public void Rule_flags_the_faulty_unit_and_passes_the_sound_one(string ruleId, string source, string target, bool expected)
        {
            // Before every case, the window entry (Fenster required, Window forbidden) is written
            // under the same id, so the Terminology cases always see that rule.
            new TmCleanerGuideTermConfigStore().UpsertTerminology(new TmCleanerTerminologyEntry { Id = "tme-window", SourceTerm = "window", RequiredTargetTerms = "Fenster", ForbiddenTargetTerms = "Window" });

            // The rule engine is called on its own, with no TM or false-positive store, so no
            // finding can be filtered out as ignored.
            var findings = new TmCleanerRuleEngine().Inspect(new TmCleanerRuleContext { TuId = "1", Source = source, Target = target });

            // Only the presence of the named rule is checked, and other rules may also fire on the
            // same pair. The cases show that identical text is flagged whether it is Chinese or
            // English, that URLs whose paths differ do not count as a file-path mismatch, and that
            // German „“ quotes balance “ ” in brackets.
            Assert.Equal(expected, findings.Any(x => x.RuleId == ruleId));
        }

        [Fact]
        public void Batch_consistency_flags_one_source_with_two_targets_but_not_exact_duplicates()
        {
            // An empty TM path is enough here, because the batch check works only on the items
            // passed in.
            var qa = LocalQa(string.Empty);

            // TU 6's source has a double space and a tag around "window", yet the test expects it
            // to count as the same source as TU 4's.
            var mixed = qa.InspectBatchConsistency(new[] { Item("4", "Close the window.", "Schließen Sie das Fenster."), Item("6", "Close  the <1>window</1>.", "Fenster schließen.") });
            var duplicates = qa.InspectBatchConsistency(new[] { Item("4", "Close the window.", "Schließen Sie das Fenster."), Item("5", "Close the window.", "Schließen Sie das Fenster.") });

            // Both units of the differing pair are reported, in the order they were passed.
            Assert.Equal(new[] { "4", "6" }, mixed.Select(x => x.TuId));
            Assert.All(mixed, x => Assert.Equal("SameSourceDifferentTarget", x.RuleId));
            // Units whose sources and targets both match produce no consistency finding.
            Assert.Empty(duplicates);
        }

        [Fact]
        public void Malformed_model_reply_fails_the_audit_instead_of_passing_the_unit()
        {
            using (var server = ModelServerProcess.Start())
            {
                // SaveApiConfig saves empty prompts. The custom prompts below are set only on the
                // returned object, which is what AuditAsync receives.
                var config = SaveApiConfig(server.BaseUrl);
                // Without a verdict schema in the system prompt the stand-in answers in prose.
                config.CustomSystemPrompt = "Check this translation unit.";
                // ${source} and ${target} are the placeholders the prompt template fills with the
                // unit's text.
                config.CustomUserPrompt = "Review ${source} against ${target}";

                // Wait wraps any failure in an AggregateException. Record.Exception catches
                // whatever is thrown, and the test needs only that something was.
                var error = Record.Exception(() => new TmCleanerLlmAuditService().AuditAsync(Item("3", "Open the file.", "Öffnen Sie die  Datei."), config, MakeTm(), CancellationToken.None).Wait());

                Assert.NotNull(error);
            }
        }

        [Fact]
        public void Lock_blocks_another_session_until_released_or_expired()
        {
            var tmPath = MakeTm();
            var locks = new TmCleanerTmLockService();

            // Session S1 takes the lock first, with the default lifetime.
            var first = locks.TryAcquire(tmPath, "alice", "1.0", "S1");
            // A second session cannot take a live lock. The result marks it as blocked and names
            // the holder in ErrorMessage.
            var contender = locks.TryAcquire(tmPath, "bob", "1.0", "S2");
            // Release with a session id that does not own the lock returns false and leaves S1's
            // lock in place.
            var foreignRelease = locks.Release(tmPath, "S2", false);
            var ownRelease = locks.Release(tmPath, "S1", false);
            // A 1 ms lifetime makes this lock expire almost at once.
            var shortLived = locks.TryAcquire(tmPath, "bob", "1.0", "S2", TimeSpan.FromMilliseconds(1));
            // Sleeping 20 ms lets the 1 ms lock run out before the next attempt.
            Thread.Sleep(20);
            // The expired lock does not block a new session, which takes it over without an
            // explicit release.
            var afterExpiry = locks.TryAcquire(tmPath, "carol", "1.0", "S3");

            Assert.True(first.Success);
            Assert.False(contender.Success);
            Assert.True(contender.IsBlockedByActiveLock);
            Assert.Contains("alice", contender.ErrorMessage);
            Assert.False(foreignRelease);
            Assert.True(ownRelease);
            Assert.True(shortLived.Success);
            Assert.True(afterExpiry.Success);
            // ReadLock shows that the file now records the third session's user.
            Assert.Equal("carol", locks.ReadLock(tmPath).UserName);
        }

        [Fact]
        public void Backup_manifest_describes_the_full_copy_and_the_light_record()
        {
            var tmPath = MakeTm();
            var ops = new[] { new TmCleanerPendingChange { TuId = "2", Action = TmCleanerPendingAction.UpdateTarget, Reason = "numbers" } };
            var service = new TmCleanerBackupService();

            // A full backup copies the TM as original.sdltm, byte-identical, and records the
            // pending changes in the manifest.
            var full = service.CreateBackup(tmPath, ops, "1.0", "alice");
            // A light record takes a reason ("large TM") and writes only a manifest, into a folder
            // whose name ends in -light.
            var light = service.CreateLightweightRecord(tmPath, ops, "1.0", "alice", "large TM");
            var manifest = JsonConvert.DeserializeObject<TmCleanerBackupManifest>(File.ReadAllText(full.ManifestPath));
            var lightManifest = JsonConvert.DeserializeObject<TmCleanerBackupManifest>(File.ReadAllText(light.ManifestPath));

            Assert.Equal("original.sdltm", Path.GetFileName(full.BackupFilePath));
            Assert.Equal(File.ReadAllBytes(tmPath), File.ReadAllBytes(full.BackupFilePath));
            Assert.True(manifest.IsFullBackup);
            // The manifest counts the eight units that MakeTm creates.
            Assert.Equal(8, manifest.TranslationUnitCount);
            Assert.Equal("2", manifest.PendingSummary.Single().TuId);
            Assert.EndsWith("-light", Path.GetFileName(light.BackupDirectory));
            Assert.False(lightManifest.IsFullBackup);
            Assert.False(File.Exists(Path.Combine(light.BackupDirectory, "original.sdltm")));
        }

        // ---- helpers ----

        private sealed class Unit
        {
            /// <summary>
            /// Ids are kept as strings because every comparison here is against the string TuId
            /// values the engine uses.
            /// </summary>
            public string TuId;
            public string TuGuid;
            public string Source;
            public string Target;
        }

        /// <summary>
        /// Eight units: 1 tagged and sound, 2 number mismatch, 3 doubled space in the target,
        /// 4 and 5 exact duplicates, 6 the same source with another target, 7 a tag lost in the
        /// target, 8 a doubled space beside a number and a date.
        /// </summary>
        private static string MakeTm()
        {
            // Each call gets a new folder, so no test sees another test's TM, lock file or
            // trigger.
            var path = Path.Combine(TestSupport.NewDir(), "engine.sdltm");
            // The TM is created for en-US to de-DE, which is the same pair that Item and the
            // ignored-finding record use.
            var tm = SdltmFile.Create(path, "en-US", "de-DE");
            var source = tm.LanguageDirection.SourceLanguage;
            var target = tm.LanguageDirection.TargetLanguage;
            // TU 1 wraps "Save" and "Speichern" in a matching tag pair, so it should pass the tag
            // checks.
            SdltmFile.AddTranslationUnit(tm, Seg(source, "Press ", new Tag(TagType.Start, "1", 1), "Save", new Tag(TagType.End, "1", 1), " now."), Seg(target, "Drücken Sie jetzt ", new Tag(TagType.Start, "1", 1), "Speichern", new Tag(TagType.End, "1", 1), "."));
            SdltmFile.AddTranslationUnit(tm, "Set the value to 25 mm.", "Stellen Sie den Wert auf 52 mm ein.");
            SdltmFile.AddTranslationUnit(tm, "Open the file.", "Öffnen Sie die  Datei.");
            SdltmFile.AddTranslationUnit(tm, "Close the window.", "Schließen Sie das Fenster.");
            SdltmFile.AddTranslationUnit(tm, "Close the window.", "Schließen Sie das Fenster.");
            SdltmFile.AddTranslationUnit(tm, "Close the window.", "Fenster schließen.");
            // TU 7's source has a tag pair around "Start", but its target has no tags at all.
            SdltmFile.AddTranslationUnit(tm, Seg(source, "Press ", new Tag(TagType.Start, "2", 1), "Start", new Tag(TagType.End, "2", 1), "."), Seg(target, "Drücken Sie Start."));
            // TU 8 is the last unit, and it is the only one the resumed LLM run reports.
            SdltmFile.AddTranslationUnit(tm, "Version 3 released on 2024-05-01.", "Version 3 veröffentlicht am  2024-05-01.");
            return path;
        }

        /// <summary>
        /// Builds a segment from mixed parts. Strings are added as text, and every other part is
        /// cast to SegmentElement, so any other type throws InvalidCastException.
        /// </summary>
        private static Segment Seg(System.Globalization.CultureInfo culture, params object[] parts)
        {
            var segment = new Segment(culture);
            foreach (var part in parts)
            {
                if (part is string text)
                {
                    segment.Add(text);
                }
                else
                {
                    segment.Add((SegmentElement)part);
                }
            }

            return segment;
        }

        private static List<Unit> ReadUnits(string tmPath)
        {
            // A new FileBasedTranslationMemory is opened on each call, so the units reflect the
            // file as it is now, after any writes or triggers.
            var direction = new FileBasedTranslationMemory(tmPath).LanguageDirection;
            // A single call with an iterator sized 100 covers the nine units at most that these
            // tests create, read forward in id order.
            var iterator = new Sdl.LanguagePlatform.TranslationMemory.RegularIterator(100) { Forward = true };
            return direction.GetTranslationUnits(ref iterator)
                .Select(x => new Unit { TuId = x.ResourceId.Id.ToString(), TuGuid = x.ResourceId.Guid.ToString(), Source = x.SourceSegment.ToString(), Target = x.TargetSegment.ToString() })
                .ToList();
        }

        /// <summary>
        /// The original source and target are the unit as read, and the source stays the same, so
        /// only the target changes.
        /// </summary>
        private static TmCleanerPendingChange Update(Unit unit, string target)
        {
            return new TmCleanerPendingChange
            {
                TuId = unit.TuId,
                TuGuid = unit.TuGuid,
                Action = TmCleanerPendingAction.UpdateTarget,
                OriginalSource = unit.Source,
                OriginalTarget = unit.Target,
                Source = unit.Source,
                Target = target
            };
        }

        private static TmCleanerAuditItem Item(string tuId, string source, string target)
        {
            // The cultures are fixed to en-US and de-DE to match the TM that MakeTm creates.
            return new TmCleanerAuditItem { TuId = tuId, Source = source, Target = target, SourceCulture = "en-US", TargetCulture = "de-DE" };
        }

        private static TmCleanerLocalQaService LocalQa(string tmPath, TmCleanerFalsePositiveSqliteStore store = null)
        {
            // The TM path is passed as a delegate that returns the given string. A new
            // false-positive store is made unless the caller passes one to share.
            return new TmCleanerLocalQaService(new TmCleanerRuleEngine(), store ?? new TmCleanerFalsePositiveSqliteStore(), () => tmPath, "Generic");
        }

        private static TmCleanerApiConfig SaveApiConfig(string baseUrl)
        {
            // Settings are loaded first, so any fields not set below keep their saved values.
            var service = new TmCleanerApiConfigService();
            var config = service.Load();
            config.BaseUrl = baseUrl;
            config.ApiKey = "local-test-key";
            config.ModelName = "stand-in";
            // No retries, so a failing model reply ends the call at once.
            config.MaxRetries = 0;
            // A batch size of 2 makes the three-unit full-TM run span more than one request.
            config.FullTmBatchSize = 2;
            config.CustomSystemPrompt = string.Empty;
            config.CustomUserPrompt = string.Empty;
            service.Save(config);
            // Loading again returns the config as it was persisted, not the object that was just
            // edited.
            return service.Load();
        }

        /// <summary>Runs one queued task and collects the findings it reports.</summary>
        private static List<TmCleanerFinding> Run(TmCleanerTaskCoordinator coordinator, System.Action enqueue)
        {
            // Events can arrive on other threads, so every access to the list is made under a lock
            // on it.
            var findings = new List<TmCleanerFinding>();
            var done = new ManualResetEventSlim(false);
            var started = false;
            coordinator.FindingsReceived += (s, e) => { lock (findings) findings.AddRange(e.Findings); };
            coordinator.FindingReceived += (s, e) => { lock (findings) findings.Add(e.Finding); };
            // The task counts as finished at the first state change that reports not running with
            // an empty queue, after one that reported running. The started flag keeps an idle
            // notification sent before the task begins from ending the wait early.
            coordinator.TaskStateChanged += (s, e) =>
            {
                if (e.IsRunning)
                {
                    started = true;
                }
                else if (started && e.QueuedCount == 0)
                {
                    done.Set();
                }
            };
            enqueue();
            // If no finish is seen within 60 seconds, the assertion fails the test.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "task did not finish");
            lock (findings)
            {
                // A copy is returned under the lock, so events that arrive later cannot change the
                // caller's list.
                return findings.ToList();
            }
        }

        private static void Sql(string dbPath, string sql)
        {
            // Opens the .sdltm file directly as a SQLite database, outside the TM API, to run raw
            // SQL such as the trigger above.
            using (var connection = new SQLiteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
