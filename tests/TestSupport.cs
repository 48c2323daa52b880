using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio;
using Sdl.Core.Globalization;
using Sdl.Desktop.IntegrationApi;
using Sdl.ProjectAutomation.FileBased;
using Sdl.StandIn;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;
using Xunit;

// HOME and IXDEVEL_TM_CLEANER_STORAGE_DIR are process-wide and several test classes set them, so the
// classes must not run side by side (one assembly-wide switch; keep only one copy of it in tests/).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeVel.Tests
{
    /// <summary>
    /// What the test classes share: temporary folders, small XLIFF files, the model settings of a HOME,
    /// a document open in the editor, editor actions run as the host runs them, and the dialog watcher.
    /// </summary>
    internal static class TestSupport
    {
        public static string BinDir => Path.GetDirectoryName(typeof(TestSupport).Assembly.Location);

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Unit(string id, string source, string target, string attributes = "")
        {
            return "<trans-unit id=\"" + id + "\"" + attributes + "><source>" + source + "</source><target>" + target + "</target></trans-unit>";
        }

        public static string WriteXliff(string dir, string name, params string[] units)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<xliff version=\"1.2\" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\">" +
                "<file source-language=\"en-US\" target-language=\"de-DE\" original=\"" + name + "\" datatype=\"plaintext\"><body>\n" +
                string.Join("\n", units) + "\n</body></file></xliff>\n");
            return path;
        }

        /// <summary>Free mode with the user's own key against the given model server (config.json and api_config.json).</summary>
        public static void WriteModelSettings(string sharedDir, string baseUrl)
        {
            Directory.CreateDirectory(sharedDir);
            string json = "{\"AuthMode\":\"Free\",\"ApiKey\":\"sk-test\",\"BaseUrl\":\"" + baseUrl + "\",\"ModelName\":\"stand-in\",\"RequestTimeoutSeconds\":60,\"UiLanguage\":\"en-US\"}";
            File.WriteAllText(Path.Combine(sharedDir, "config.json"), json);
            File.WriteAllText(Path.Combine(sharedDir, "api_config.json"), json);
        }

        public static EditorSession OpenInEditor(string path)
        {
            var studio = new SdlTradosStudioApplication();
            ApplicationHost<SdlTradosStudioApplication>.Application = studio;
            var project = new FileBasedProject("Editor Demo", Path.GetDirectoryName(path), new Language("en-US"), new[] { new Language("de-DE") });
            studio.GetController<ProjectsController>().CurrentProject = project;
            var bilingual = BilingualDocument.Load(path);
            var document = new Document(bilingual.SegmentPairs, bilingual.ItemFactory, project, project.AddFile(path, project.GetProjectInfo().TargetLanguages[0]));
            studio.GetController<EditorController>().Open(document);
            return new EditorSession { Bilingual = bilingual, Document = document };
        }

        /// <summary>
        /// Runs an editor action as the host does (its Execute is async void) on a thread with the WinForms
        /// synchronization context, pumping messages until the loading dialog is gone. Modal boxes are closed and their
        /// captions returned; every other form shown is passed to onForm and closed.
        /// </summary>
        public static List<string> RunEditorAction(string actionId, EditorSession editor, int segment, Action<Form> onForm = null)
        {
            if (editor != null)
                editor.Document.SetActiveSegmentPair(editor.Document.SegmentPairs.ElementAt(segment));
            var boxes = new List<string>();
            WithDialogWatcher(form =>
            {
                if (form.GetType().Name.Contains("MessageBox")) boxes.Add(form.Text);
                else onForm?.Invoke(form);
            }, () =>
            {
                AddInLoader.FromAssembly(typeof(ProductBranding).Assembly).FindAction(actionId).Run();
                var clock = Stopwatch.StartNew();
                while (Application.OpenForms.OfType<LoadingDialog>().Any() && clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            });
            return boxes;
        }

        /// <summary>Runs body with a WinForms synchronization context; each form it opens (but the loading and settings page dialogs) goes to onForm and is closed.</summary>
        public static void WithDialogWatcher(Action<Form> onForm, Action body)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var seen = new HashSet<Form>();
            EventHandler sweep = (s, e) =>
            {
                // Innermost (last opened) form first, one per tick, so a dialog opened by another closes before its owner.
                var forms = Application.OpenForms.Cast<Form>().Where(f => !(f is LoadingDialog) && !(f is SettingsPageDialog)).ToList();
                foreach (Form form in forms.Where(f => seen.Add(f)))
                    onForm(form);
                forms.LastOrDefault()?.Close();
            };
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += sweep;
            timer.Start();
            try
            {
                body();
                Application.DoEvents();
                sweep(null, EventArgs.Empty);
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Runs body with a WinForms synchronization context and answers, as a user would, each dialog it opens: by caption
        /// the steps in answers (one step per timer tick, run after the tick so a step may open a modal dialog), Mono's file
        /// dialogs with filePath typed in, other boxes with Yes/OK. A form left waiting 5 s is closed and reported as
        /// "stuck: caption". Returns the captions of the boxes answered.
        /// </summary>
        public static List<string> AnswerDialogs(Dictionary<string, Action<Form>[]> answers, string filePath, Action body)
        {
            var boxes = new List<string>();
            var done = new Dictionary<Form, int>();
            var idle = new Dictionary<Form, int>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is SettingsPageDialog) && !(f is LoadingDialog));
                if (form == null || !form.Visible) return;
                int step;
                done.TryGetValue(form, out step);
                Action<Form>[] steps;
                Action<Form> next = null;
                if (answers.TryGetValue(form.Text, out steps)) next = step < steps.Length ? steps[step] : null;
                else if (step == 0 && form.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm")
                    next = f =>
                    {
                        Descendants(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = filePath;
                        ((Button)f.AcceptButton).PerformClick();
                    };
                else if (step == 0)
                    next = f =>
                    {
                        boxes.Add(f.Text);
                        var yes = Descendants(f).OfType<Button>().FirstOrDefault(b => b.Text == "Yes" || b.Text == "OK");
                        if (yes != null) yes.PerformClick(); else f.Close();
                    };
                if (next == null)
                {
                    int waited;
                    idle[form] = waited = (idle.TryGetValue(form, out waited) ? waited : 0) + 1;
                    if (waited > 50) { boxes.Add("stuck: " + form.Text); form.Close(); }
                    return;
                }
                done[form] = step + 1;
                form.BeginInvoke(next, form);
            };
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            timer.Start();
            try
            {
                body();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            return boxes;
        }

        public static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var grandChild in Descendants(child))
                {
                    yield return grandChild;
                }
            }
        }
    }

    internal sealed class EditorSession
    {
        public BilingualDocument Bilingual;
        public Document Document;
    }

    /// <summary>The model server stand-in (bin/ModelServer.exe) on a free loopback port.</summary>
    internal sealed class ModelServerProcess : IDisposable
    {
        private readonly Process _process;

        private ModelServerProcess(Process process, int port)
        {
            _process = process;
            BaseUrl = "http://127.0.0.1:" + port + "/v1";
        }

        public string BaseUrl { get; private set; }

        public static ModelServerProcess Start()
        {
            var exe = Path.Combine(TestSupport.BinDir, "ModelServer.exe");
            Assert.True(File.Exists(exe), "ModelServer.exe (stubs/ModelServer) must be built into the test folder");
            var port = TestSupport.FreePort();
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return new ModelServerProcess(process, port);
                    }
                }
                catch (SocketException)
                {
                    if (DateTime.UtcNow > deadline || process.HasExited)
                    {
                        throw;
                    }

                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.Dispose();
        }
    }
}
