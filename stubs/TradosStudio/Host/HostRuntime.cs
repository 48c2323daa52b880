// Stand-in for the Trados Studio host: the start program's bridge to the stand-in runtime (namespace Sdl.StandIn: XLIFF
// bilingual document model, automatic-task runner, settings-page dialog, verifier runner). Written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Sdl.ProjectAutomation.FileBased;
using Sdl.StandIn;
using Sdl.TranslationStudioAutomation.IntegrationApi;

namespace TradosStudio.Host
{
    /// <summary>A document open in the editor: the editor's view of it and the model that is written back to its file.</summary>
    internal sealed class OpenedDocument
    {
        public string Path;
        public BilingualDocument Model;
        public Document Document;

        public void Save()
        {
            Model.Save();
        }
    }

    internal static class HostRuntime
    {
        /// <summary>The document's source and target language names (null when the file names none).</summary>
        public static Tuple<string, string> ReadDocumentLanguages(string path)
        {
            var model = BilingualDocument.Load(path);
            return Tuple.Create(NullIfEmpty(model.SourceLanguage), NullIfEmpty(model.TargetLanguage));
        }

        public static OpenedDocument OpenDocument(FileBasedProject project, string path)
        {
            var model = BilingualDocument.Load(path);
            var targets = project.GetProjectInfo().TargetLanguages;
            var language = targets.FirstOrDefault(l => string.Equals(l.CultureInfo.Name, model.TargetLanguage, StringComparison.OrdinalIgnoreCase))
                           ?? targets.FirstOrDefault();
            var file = project.AddFile(path, language);
            return new OpenedDocument
            {
                Path = model.FilePath,
                Model = model,
                Document = new Document(model.SegmentPairs, model.ItemFactory, project, file)
            };
        }

        /// <summary>Runs the automatic task headless with the project's settings file; every task message goes to stdout.</summary>
        public static bool RunTask(AddInLoader addIn, FileBasedProject project, string taskId, IList<string> files)
        {
            Program.Log("[host] task " + taskId + " over " + files.Count + " file(s)");
            var result = new AutomaticTaskRunner(addIn.Types).Run(taskId, project, files, ProjectSettingsFile.Load(project), line => Program.Log("[task] " + line));
            foreach (var saved in result.SavedFiles)
            {
                Program.Log("[host] saved: " + saved);
            }

            Program.Log("[host] task " + taskId + (result.Succeeded ? " completed" : " failed") + ", " + result.Messages.Count + " message(s)");
            return result.Succeeded;
        }

        /// <summary>
        /// Shows the settings page of a task in the host's dialog over the project's settings file, written back on OK.
        /// With --exit-after N the host's own dialog is saved and closed after N seconds (screenshot first when asked);
        /// a window of the add-in still open then ends the process.
        /// </summary>
        public static bool ShowSettingsPage(AddInLoader addIn, FileBasedProject project, string taskId, Options options)
        {
            var taskType = new AutomaticTaskRunner(addIn.Types).FindTask(taskId)
                           ?? throw new ArgumentException("No [AutomaticTask] with id " + taskId);
            var bundle = ProjectSettingsFile.Load(project);
            using (var dialog = SettingsPageDialog.Create(taskType, bundle))
            {
                var timer = new Timer { Interval = Math.Max(1, options.ExitAfterSeconds * 1000) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    if (options.Screenshot != null)
                    {
                        Screenshots.Save(options.Screenshot, dialog);
                    }

                    if (Application.OpenForms.Count > 1 && Form.ActiveForm != dialog)
                    {
                        Program.Log("[host] exit after " + options.ExitAfterSeconds + " s (a window of the add-in is open)");
                        Environment.Exit(0);
                    }

                    Program.Log("[host] settings page: saving (exit after " + options.ExitAfterSeconds + " s)");
                    if (!dialog.SaveAndClose())
                    {
                        Program.Log("[host] settings page: input not valid, closing without saving");
                        dialog.Close();
                    }
                };
                dialog.Shown += (s, e) =>
                {
                    if (options.ExitAfterSeconds > 0)
                    {
                        timer.Start();
                    }
                };
                bool saved = dialog.ShowDialog() == DialogResult.OK;
                if (saved)
                {
                    ProjectSettingsFile.Save(project, bundle);
                }

                Program.Log("[host] settings page " + (saved ? "saved" : "closed without saving"));
                return true;
            }
        }

        public static bool Verify(AddInLoader addIn, string path)
        {
            var lines = VerifyLines(addIn, BilingualDocument.Load(path));
            foreach (var line in lines)
            {
                Program.Log(line);
            }

            return true;
        }

        /// <summary>Runs every [GlobalVerifier] of the add-in over the document; one line per message and a summary line.</summary>
        public static List<string> VerifyLines(AddInLoader addIn, BilingualDocument model)
        {
            var runner = new VerifierRunner(addIn.Types);
            var lines = runner.Run(model).Select(m => "[verify] " + m).ToList();
            lines.Add("[host] verification: " + runner.Verifiers.Count() + " verifier(s), " + lines.Count + " message(s)");
            return lines;
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
