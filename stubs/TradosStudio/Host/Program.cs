// Stand-in for the Trados Studio host: THE START. Written from the add-in's callers (not Studio's code).
// It loads IxdeVel.Copilot.TradosStudio.dll from its own folder by reflection (no reference to the add-in), runs every
// [ApplicationInitializer] (one stdout line each), and opens the main window: a ribbon strip (a button per [Action] laid
// out in a ribbon group), the editor (segment pairs of the open document, context menu of the editor [Action]s, their
// [Shortcut]s) and the Translation Memories view (units of the TM given with --tm).
//
// Command line (run under Mono: MONO_IOMAP=all xvfb-run -a mono bin/TradosStudio.exe ...):
//   TradosStudio.exe [file.xlf] [--tm x.sdltm] [--termbase t.tsv] [--source en-US --target zh-CN]
//                    [--run-task TASKID files...] [--settings-page TASKID] [--verify file.xlf]
//                    [--action ACTIONID] [--segment N] [--screenshot out.png] [--exit-after N]
//   file.xlf          XLIFF 1.2 document opened in the editor; saved back on close and after --action.
//   --tm              .sdltm shown in the Translation Memories view and used as the project TM.
//   --termbase        tab-separated term pairs, the project termbase; an optional first line "#en-US<TAB>de-DE" names
//                     its languages, else they are the project's.
//   --source/--target project languages (default: the document's, else en-US / zh-CN).
//   --run-task        runs the automatic task TASKID headless over the files, prints its messages, exits.
//   --settings-page   shows the settings page of task TASKID in the host's dialog, exits when it closes
//                     (with --exit-after N the host saves and closes its own dialog after N seconds).
//   --verify          runs the [GlobalVerifier]s over the file, prints their messages, exits.
//   --action          runs the action ACTIONID on the open document (active segment: --segment N, 1-based,
//                     default 1), then saves the document once the action has finished (its loading dialog closed).
//   --screenshot      saves a picture of the screen to out.png (at --exit-after, else 3 s after start).
//   --exit-after      closes the program after N seconds (saving the document); a window the add-in still has
//                     open (MessageBox, dialog) is not touched: the process just ends.
// Log lines go to stdout: "[host] ..." (start, initializers, actions, saves), "[task] ..." and "[verify] ..." messages.
// Exit code: 0 ok, 1 error, 2 bad command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Sdl.Core.Globalization;
using Sdl.Desktop.IntegrationApi;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.ProjectAutomation.FileBased;
using Sdl.StandIn;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;

namespace TradosStudio.Host
{
    internal sealed class Options
    {
        public string File;
        public string Tm;
        public string Termbase;
        public string Source;
        public string Target;
        public string RunTask;
        public List<string> TaskFiles = new List<string>();
        public string SettingsPage;
        public string Verify;
        public string Action;
        public int Segment = 1;
        public string Screenshot;
        public int ExitAfterSeconds;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                Func<string> next = () =>
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException("missing value after " + a);
                    }

                    return args[++i];
                };
                switch (a)
                {
                    case "--tm": o.Tm = next(); break;
                    case "--termbase": o.Termbase = next(); break;
                    case "--source": o.Source = next(); break;
                    case "--target": o.Target = next(); break;
                    case "--run-task":
                        o.RunTask = next();
                        while (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                        {
                            o.TaskFiles.Add(args[++i]);
                        }

                        break;
                    case "--settings-page": o.SettingsPage = next(); break;
                    case "--verify": o.Verify = next(); break;
                    case "--action": o.Action = next(); break;
                    case "--segment": o.Segment = int.Parse(next(), CultureInfo.InvariantCulture); break;
                    case "--screenshot": o.Screenshot = next(); break;
                    case "--exit-after": o.ExitAfterSeconds = int.Parse(next(), CultureInfo.InvariantCulture); break;
                    default:
                        if (a.StartsWith("--", StringComparison.Ordinal) || o.File != null)
                        {
                            throw new ArgumentException("unknown argument " + a);
                        }

                        o.File = a;
                        break;
                }
            }

            return o;
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Options options;
            try
            {
                options = Options.Parse(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[host] " + ex.Message);
                return 2;
            }

            Application.EnableVisualStyles();
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Log("[host] unhandled error: " + e.Exception);

            var studio = new SdlTradosStudioApplication();
            ApplicationHost<SdlTradosStudioApplication>.Application = studio;

            AddInLoader addIn;
            try
            {
                addIn = AddInLoader.Load();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[host] cannot load " + AddInLoader.AddInAssemblyFileName + ": " + ex.Message);
                return 1;
            }

            Log("[host] add-in loaded: " + addIn.Assembly.GetName().Name + ", " + addIn.Actions.Count + " actions, "
                + addIn.RibbonGroups.Count + " ribbon groups");
            addIn.RunInitializers(Log);

            var project = CreateProject(options);
            studio.GetController<ProjectsController>().CurrentProject = project;

            try
            {
                if (options.RunTask != null)
                {
                    return HostRuntime.RunTask(addIn, project, options.RunTask, options.TaskFiles) ? 0 : 1;
                }

                if (options.Verify != null)
                {
                    return HostRuntime.Verify(addIn, options.Verify) ? 0 : 1;
                }

                if (options.SettingsPage != null)
                {
                    return HostRuntime.ShowSettingsPage(addIn, project, options.SettingsPage, options) ? 0 : 1;
                }

                if (options.Tm != null)
                {
                    studio.GetController<TranslationMemoriesViewController>().Open(new FileBasedTranslationMemory(options.Tm));
                }

                OpenedDocument opened = null;
                if (options.File != null)
                {
                    opened = HostRuntime.OpenDocument(project, options.File);
                    studio.GetController<EditorController>().Open(opened.Document);
                    Log("[host] document opened: " + options.File + " (" + opened.Document.SegmentPairs.Count() + " segment pairs)");
                }

                using (var form = new MainForm(addIn, studio, opened, options))
                {
                    Application.Run(form);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[host] " + ex);
                return 1;
            }
        }

        internal static void Log(string line)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }

        /// <summary>The project stand-in: languages, the document's folder, TM and termbase from the command line.</summary>
        private static FileBasedProject CreateProject(Options options)
        {
            string anyFile = options.File ?? options.Verify ?? options.TaskFiles.FirstOrDefault();
            string folder = anyFile != null
                ? Path.GetDirectoryName(Path.GetFullPath(anyFile))
                : Directory.GetCurrentDirectory();
            string name = anyFile != null ? Path.GetFileNameWithoutExtension(anyFile) : "StandInProject";
            string source = options.Source;
            string target = options.Target;
            if ((source == null || target == null) && anyFile != null && File.Exists(anyFile))
            {
                var languages = HostRuntime.ReadDocumentLanguages(anyFile);
                source = source ?? languages.Item1;
                target = target ?? languages.Item2;
            }

            var project = new FileBasedProject(name, folder, new Language(source ?? "en-US"), new[] { new Language(target ?? "zh-CN") });
            Sdl.Terminology.TerminologyProvider.Core.TabSeparatedTerminologyProvider.ProjectLanguages = new[] { source ?? "en-US", target ?? "zh-CN" };
            if (options.Tm != null)
            {
                project.TranslationMemories.Add(Path.GetFullPath(options.Tm));
            }

            if (options.Termbase != null)
            {
                project.Termbases.Add(Path.GetFullPath(options.Termbase));
            }

            return project;
        }
    }
}
