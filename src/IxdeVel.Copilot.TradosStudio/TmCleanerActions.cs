/*
 * Adds a TM Cleaner group to the Studio Home ribbon. Its actions open a single workspace window,
 * open a settings dialog, or forward keyboard commands to the panel in that window. The panel and
 * the settings form live in a separate core assembly that is loaded by reflection. That assembly
 * is taken from the plugin folder if it is there; otherwise a zip payload is unpacked into a
 * per-user runtime folder named by a fingerprint. TmCleanerWorkspaceWindow keeps the open form and
 * panel in static fields, which both the open action and the command actions read, and it clears
 * them when the form closes. Failures go to a per-user debug log instead of being thrown into
 * Studio.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Has no members. Actions join it through ActionLayout attributes that name this type, so the
    /// workspace action (50) and the settings action (60) land in this group.
    /// </summary>
    [RibbonGroup("IxdeVelCopilotTmCleanerRibbonGroup", Name = "IxdeVel TM Cleaner")]
    [RibbonGroupLayout(LocationByType = typeof(TranslationStudioDefaultRibbonTabs.HomeRibbonTabLocation))]
    public class TmCleanerRibbonGroup : AbstractRibbonGroup
    {
    }

    /// <summary>
    /// The ribbon button or Ctrl+Alt+T opens the workspace, or brings an already open one to the
    /// front.
    /// </summary>
    [Action(
        "IxdeVelCopilotTmCleanerWorkspace",
        Name = "IxdeVel TM Cleaner",
        Description = "Open TM Cleaner on demand after Studio startup",
        Icon = "TmCleanerIcon")]
    [ActionLayout(typeof(TmCleanerRibbonGroup), 50, DisplayType = DisplayType.Large)]
    [Shortcut(Keys.Control | Keys.Alt | Keys.T)]
    public class TmCleanerWorkspaceAction : AbstractAction
    {
        protected override void Execute()
        {
            TmCleanerWorkspaceWindow.ShowOrActivate();
        }
    }

    /// <summary>
    /// Opens the settings form modally, so Studio waits until it is closed.
    /// </summary>
    [Action(
        "IxdeVelCopilotTmCleanerSettings",
        Name = "IxdeVel TM Settings",
        Description = "Configure TM Cleaner license, model, scan, and storage settings",
        Icon = "TmCleanerSettingsIcon")]
    [ActionLayout(typeof(TmCleanerRibbonGroup), 60, DisplayType = DisplayType.Large)]
    public class TmCleanerSettingsAction : AbstractAction
    {
        protected override void Execute()
        {
            TmCleanerBootstrap.ShowSettingsDialog();
        }
    }

    /// <summary>
    /// Has no ActionLayout attribute here and is reached through Ctrl+Shift+A. It only has an
    /// effect while the workspace window is open, because TryInvokePanelAction returns false
    /// otherwise.
    /// </summary>
    [Action(
        "IxdeVelCopilotTmCleanerApplyFix",
        Name = "TM Cleaner: 采用建议",
        Description = "Apply the suggestion for the currently selected TM Cleaner finding",
        Icon = "TmCleanerIcon")]
    [Shortcut(Keys.Control | Keys.Shift | Keys.A)]
    public class TmCleanerApplyFixAction : AbstractAction
    {
        protected override void Execute()
        {
            // The string must match a method name on the panel control. The return value is
            // ignored, so with no window open this does nothing.
            TmCleanerWorkspaceWindow.TryInvokePanelAction("ApplySelectedFindingFix");
        }
    }

    [Action(
        "IxdeVelCopilotTmCleanerIgnore",
        Name = "TM Cleaner: 忽略误报",
        Description = "Ignore the currently selected TM Cleaner finding as a false positive",
        Icon = "TmCleanerIcon")]
    [Shortcut(Keys.Control | Keys.Shift | Keys.I)]
    public class TmCleanerIgnoreAction : AbstractAction
    {
        protected override void Execute()
        {
            // Dispatches by method name in the same way as the apply action.
            TmCleanerWorkspaceWindow.TryInvokePanelAction("IgnoreSelectedFinding");
        }
    }

    /// <summary>
    /// Keeps at most one live workspace form. The two static fields are set together when the form
    /// opens and cleared together when it closes.
    /// </summary>
    internal static class TmCleanerWorkspaceWindow
    {
        private static Form? _window;
        /// <summary>
        /// The panel inside _window, kept so that commands can call its methods without searching
        /// the form's controls.
        /// </summary>
        private static Control? _mainControl;

        /// <summary>
        /// suppressFailureDialog is passed as true by the startup self-test, so a failure is only
        /// logged and no modal box appears.
        /// </summary>
        public static void ShowOrActivate(bool suppressFailureDialog = false)
        {
            try
            {
                // Reuses the existing form. The IsDisposed check keeps a stale reference from
                // being activated.
                if (_window != null && !_window.IsDisposed)
                {
                    _window.Activate();
                    return;
                }

                var form = new Form
                {
                    Text = "IxdeVel TM Cleaner",
                    StartPosition = FormStartPosition.CenterScreen,
                    Size = new Size(1180, 760),
                    MinimumSize = new Size(980, 640),
                    ShowIcon = false,
                };

                // Loads the core assembly on first use, possibly extracting the payload, so the
                // first open can be slow. A failure here goes to the outer catch before any window
                // state is stored, and the fields stay null.
                var control = TmCleanerBootstrap.CreateControl("IxdeVel.Copilot.TradosStudio.TmCleaner.UI.TmCleanerTmViewPartControl");
                control.Dock = DockStyle.Fill;
                form.Controls.Add(control);
                // Clearing both fields lets the next ShowOrActivate build a fresh form, and makes
                // panel commands return false until then.
                form.FormClosed += (_, _) =>
                {
                    _window = null;
                    _mainControl = null;
                };
                _window = form;
                _mainControl = control;
                // Show must come before BeginInvoke, because BeginInvoke needs the form's window
                // handle. Queuing Initialize also lets the form appear before the panel's setup
                // runs on the UI thread.
                form.Show();
                form.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The user may have closed the form before the queued call runs.
                        if (!form.IsDisposed)
                        {
                            TmCleanerBootstrap.InvokeInitialize(control);
                        }
                    }
                    catch (Exception initEx)
                    {
                        // Initialization errors are only logged; the window stays open and no
                        // dialog is shown.
                        TmCleanerBootstrap.LogDebug("[TmCleaner] On-demand window initialize failed: " + initEx.Message);
                    }
                }));
            }
            catch (Exception ex)
            {
                TmCleanerBootstrap.LogDebug("[TmCleaner] On-demand window failed: " + ex.Message);
                if (!suppressFailureDialog)
                {
                    MessageBox.Show(
                        "TM Cleaner could not be opened. See ai_debug_log.txt for details.",
                        "IxdeVel Copilot",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Returns true once the call is run or queued, not when the panel method succeeds.
        /// Exceptions from a queued call are raised on the UI thread, not in this catch.
        /// </summary>
        public static bool TryInvokePanelAction(string actionName)
        {
            // Copies the statics into locals so that a FormClosed in between cannot null them
            // after the checks have passed.
            var window = _window;
            var mainControl = _mainControl;
            if (string.IsNullOrWhiteSpace(actionName) || window == null || window.IsDisposed || mainControl == null || mainControl.IsDisposed)
            {
                return false;
            }

            try
            {
                // A control must be used on the thread that created it, so calls from other
                // threads are queued onto that thread.
                if (mainControl.InvokeRequired)
                {
                    mainControl.BeginInvoke(new Action(() => InvokePanelActionCore(mainControl, actionName)));
                }
                else
                {
                    InvokePanelActionCore(mainControl, actionName);
                }
                return true;
            }
            catch (Exception ex)
            {
                TmCleanerBootstrap.LogDebug("[TmCleaner] panel action '" + actionName + "' failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up an instance method by exact name, public or not; an unknown name does nothing.
        /// Invoking with null arguments means the target must take no parameters, and its
        /// exceptions arrive wrapped in TargetInvocationException.
        /// </summary>
        private static void InvokePanelActionCore(Control control, string actionName)
        {
            var method = control.GetType().GetMethod(actionName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                return;
            }

            method.Invoke(control, null);
        }
    }

    /// <summary>
    /// Finds, unpacks and loads the core assembly once per process, and creates its UI types by
    /// name. A core DLL in the plugin folder wins. Otherwise the payload next to the plugin is
    /// extracted under LocalApplicationData, and an assembly resolver plus a PATH entry point
    /// dependency lookups at that folder.
    /// </summary>
    internal static class TmCleanerBootstrap
    {
        private const string CoreAssemblyName = "IxdeVel.TmCleaner.Core";
        private const string CorePayloadName = "IxdeVel.TmCleaner.Core.payload";
        /// <summary>
        /// Serializes the first load in LoadCoreAssembly. RuntimeWarmupLock serializes
        /// PrepareCoreRuntime separately.
        /// </summary>
        private static readonly object LoadLock = new object();
        private static readonly object RuntimeWarmupLock = new object();
        /// <summary>
        /// Ensures the AssemblyResolve handler is added only once per process.
        /// </summary>
        private static bool _assemblyResolveRegistered;
        /// <summary>
        /// Folder of the core DLL in use. It is set before the resolver is registered, and
        /// ResolveCoreAssembly returns null while it is empty.
        /// </summary>
        private static string? _runtimeDirectory;

        /// <summary>
        /// Runs the extraction and old-folder cleanup ahead of time, so a later first open finds
        /// the files ready. It does not load the assembly, and errors are only logged.
        /// </summary>
        public static void PrepareCoreRuntime()
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                string runtimeAssemblyPath;
                lock (RuntimeWarmupLock)
                {
                    var pluginDirectory = ResolvePluginDirectory();
                    var coreAssembly = Path.Combine(pluginDirectory, "IxdeVel.TmCleaner.Core.dll");
                    runtimeAssemblyPath = File.Exists(coreAssembly)
                        ? coreAssembly
                        : EnsureCoreRuntimeExtracted(pluginDirectory);

                    // Cleanup runs only for an extracted runtime and never for the plugin folder,
                    // because the cleaner deletes sibling folders of the directory it is given.
                    if (!string.Equals(runtimeAssemblyPath, coreAssembly, StringComparison.OrdinalIgnoreCase))
                    {
                        CleanupOldRuntimeDirectories(Path.GetDirectoryName(runtimeAssemblyPath));
                    }
                }

                stopwatch.Stop();
                LogDebug("[TmCleanerPerf] Bootstrap runtime prepared in " + stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms: " + (Path.GetDirectoryName(runtimeAssemblyPath) ?? ""));
            }
            catch (Exception ex)
            {
                LogDebug("[TmCleanerPerf] Bootstrap runtime prepare failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Throws if the type is missing or is not a Control. Activator.CreateInstance needs a
        /// public parameterless constructor.
        /// </summary>
        public static Control CreateControl(string typeName)
        {
            var type = LoadCoreType(typeName);
            if (!(Activator.CreateInstance(type) is Control control))
            {
                throw new InvalidOperationException(typeName + " is not a Windows Forms control.");
            }

            return control;
        }

        /// <summary>
        /// Calls a public parameterless Initialize only if the control has one; other controls are
        /// left as created.
        /// </summary>
        public static void InvokeInitialize(Control control)
        {
            if (control == null)
            {
                return;
            }

            var method = control.GetType().GetMethod("Initialize", BindingFlags.Instance | BindingFlags.Public);
            if (method != null)
            {
                method.Invoke(control, null);
            }
        }

        public static void ShowSettingsDialog()
        {
            try
            {
                // The as cast gives null for a type that is not a Form, and that null is turned
                // into an exception so the user sees the warning. The using disposes the form
                // after the modal ShowDialog returns.
                using (var form = Activator.CreateInstance(LoadCoreType("IxdeVel.Copilot.TradosStudio.TmCleaner.UI.TmCleanerSettingsForm")) as Form)
                {
                    if (form == null)
                    {
                        throw new InvalidOperationException("TM Cleaner settings form could not be created.");
                    }

                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LogDebug("[TmCleaner] Settings failed: " + ex.Message);
                MessageBox.Show(
                    "TM Cleaner settings could not be opened. See ai_debug_log.txt for details.",
                    "IxdeVel Copilot",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Appends one timestamped line per call. Every exception is swallowed, so logging can
        /// never break the caller.
        /// </summary>
        public static void LogDebug(string message)
        {
            try
            {
                // If the folder lookup returns empty, Path.Combine yields a path relative to the
                // current directory.
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? string.Empty;
                var debugDir = Path.Combine(root, "IxdeVel Copilot for Trados Studio");
                Directory.CreateDirectory(debugDir);
                File.AppendAllText(Path.Combine(debugDir, "ai_debug_log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (message ?? "") + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passes throwOnError false so the code can throw its own message naming the missing type.
        /// </summary>
        private static Type LoadCoreType(string typeName)
        {
            var assembly = LoadCoreAssembly();
            var type = assembly.GetType(typeName, throwOnError: false);
            if (type == null)
            {
                throw new InvalidOperationException("Type not found in TM Cleaner core assembly: " + typeName);
            }

            return type;
        }

        /// <summary>
        /// Double-checked loading. A scan without the lock returns quickly once the assembly is
        /// loaded, and the second scan inside the lock keeps two threads from both loading it.
        /// </summary>
        private static Assembly LoadCoreAssembly()
        {
            var loaded = FindLoadedCoreAssembly();
            if (loaded != null)
            {
                return loaded;
            }

            lock (LoadLock)
            {
                loaded = FindLoadedCoreAssembly();
                if (loaded != null)
                {
                    return loaded;
                }

                var loadStopwatch = Stopwatch.StartNew();
                var pluginDirectory = ResolvePluginDirectory();
                var corePath = Path.Combine(pluginDirectory, "IxdeVel.TmCleaner.Core.dll");
                if (!File.Exists(corePath))
                {
                    var extractStopwatch = Stopwatch.StartNew();
                    corePath = EnsureCoreRuntimeExtracted(pluginDirectory);
                    extractStopwatch.Stop();
                    LogDebug("[TmCleanerPerf] EnsureCoreRuntimeExtracted took " + extractStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
                }

                // The runtime directory, resolver and PATH entry are all set before LoadFrom, so
                // the core's dependencies can be found in its own folder during the load and
                // later.
                _runtimeDirectory = Path.GetDirectoryName(corePath);
                RegisterCoreAssemblyResolver();
                AddRuntimeDirectoryToPath(_runtimeDirectory);
                if (!string.Equals(corePath, Path.Combine(pluginDirectory, "IxdeVel.TmCleaner.Core.dll"), StringComparison.OrdinalIgnoreCase))
                {
                    CleanupOldRuntimeDirectories(_runtimeDirectory);
                }

                var assemblyLoadStopwatch = Stopwatch.StartNew();
                // After this, FindLoadedCoreAssembly sees the assembly by name, so later calls
                // skip the lock.
                var assembly = Assembly.LoadFrom(corePath);
                assemblyLoadStopwatch.Stop();
                loadStopwatch.Stop();
                LogDebug("[TmCleanerPerf] LoadCoreAssembly took " + loadStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms; Assembly.LoadFrom=" + assemblyLoadStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
                return assembly;
            }
        }

        /// <summary>
        /// Uses the folder of this plugin assembly, and falls back to the app domain base folder
        /// when GetDirectoryName returns null.
        /// </summary>
        private static string ResolvePluginDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Matches by simple name only, ignoring case, so any version already loaded in the domain
        /// is reused.
        /// </summary>
        private static Assembly? FindLoadedCoreAssembly()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = assembly.GetName();
                if (name != null && string.Equals(name.Name, CoreAssemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the core DLL path inside a folder named by the payload fingerprint, extracting
        /// only when that DLL is absent. A folder that exists without the DLL is treated as
        /// incomplete and deleted first.
        /// </summary>
        private static string EnsureCoreRuntimeExtracted(string pluginDirectory)
        {
            var payloadPath = Path.Combine(pluginDirectory, CorePayloadName);
            if (!File.Exists(payloadPath))
            {
                throw new FileNotFoundException("TM Cleaner core payload was not found.", payloadPath);
            }

            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? string.Empty;
            var runtimeRoot = Path.Combine(root, "IxdeVel Copilot for Trados Studio", "TmCleaner", "Runtime");
            var fingerprintDir = BuildPayloadFingerprint(payloadPath);
            var runtimeDirectory = Path.Combine(runtimeRoot, fingerprintDir);
            var coreAssemblyPath = Path.Combine(runtimeDirectory, "IxdeVel.TmCleaner.Core.dll");
            if (File.Exists(coreAssemblyPath))
            {
                CleanupOldRuntimeDirectories(runtimeDirectory);
                return coreAssemblyPath;
            }

            Directory.CreateDirectory(runtimeRoot);
            if (Directory.Exists(runtimeDirectory))
            {
                Directory.Delete(runtimeDirectory, recursive: true);
            }

            // Unpacks into a uniquely named sibling and moves it into place only after the core
            // DLL is confirmed, so the fingerprint folder never holds a half-written extraction.
            // The .tmp- marker lets cleanup find leftovers.
            var tempDirectory = runtimeDirectory + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(tempDirectory);
                ExtractPayload(payloadPath, tempDirectory);

                var extractedCore = Path.Combine(tempDirectory, "IxdeVel.TmCleaner.Core.dll");
                if (!File.Exists(extractedCore))
                {
                    throw new FileNotFoundException("TM Cleaner core assembly was missing from the payload.", "IxdeVel.TmCleaner.Core.dll");
                }

                // Directory.Move throws if the target folder already exists. The catch then
                // deletes the temp copy and rethrows.
                Directory.Move(tempDirectory, runtimeDirectory);
                CleanupOldRuntimeDirectories(runtimeDirectory);
                return coreAssemblyPath;
            }
            catch
            {
                TryDeleteDirectory(tempDirectory);
                throw;
            }
        }

        private static string BuildPayloadFingerprint(string payloadPath)
        {
            var info = new FileInfo(payloadPath);
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format(
                CultureInfo.InvariantCulture,
                "v{0}_{1}_{2}",
                version != null ? version.ToString() : "0.0.0.0",
                info.Length,
                info.LastWriteTimeUtc.Ticks);
        }

        /// <summary>
        /// Keeps the current folder plus the two most recently written other candidates, and
        /// deletes the rest. It then removes any .tmp- folder older than an hour. Only names
        /// starting with v or containing .tmp- are touched. For example, with current v3 and
        /// siblings v2, v1, v0 from newest to oldest, only v0 is deleted. Errors are only logged.
        /// </summary>
        private static void CleanupOldRuntimeDirectories(string? currentRuntimeDirectory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(currentRuntimeDirectory))
                {
                    return;
                }

                // Uses the full path with trailing separators trimmed, so the comparison with
                // DirectoryInfo.FullName is not thrown off by a trailing slash.
                var current = Path.GetFullPath(currentRuntimeDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var runtimeRoot = Directory.GetParent(current);
                if (runtimeRoot == null || !runtimeRoot.Exists)
                {
                    return;
                }

                var directories = runtimeRoot
                    .GetDirectories()
                    .Where(x => x != null &&
                                !string.Equals(
                                    x.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                    current,
                                    StringComparison.OrdinalIgnoreCase) &&
                                (x.Name.StartsWith("v", StringComparison.OrdinalIgnoreCase) ||
                                 x.Name.IndexOf(".tmp-", StringComparison.OrdinalIgnoreCase) >= 0))
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .ToList();

                foreach (var directory in directories.Skip(2))
                {
                    TryDeleteDirectory(directory.FullName);
                }

                // Runs over the full list. Temp folders already deleted above are skipped by
                // TryDeleteDirectory's existence check, and a temp folder written to within the
                // last hour is left alone.
                var staleTmpDirectories = directories.Where(x => x.Name.IndexOf(".tmp-", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                foreach (var directory in staleTmpDirectories)
                {
                    if (DateTime.UtcNow - directory.LastWriteTimeUtc > TimeSpan.FromHours(1))
                    {
                        TryDeleteDirectory(directory.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("[TmCleanerPerf] Runtime cleanup skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Unzips every entry under destinationDirectory, overwriting existing files. An entry
        /// whose resolved path falls outside the destination aborts the whole extraction with an
        /// exception.
        /// </summary>
        private static void ExtractPayload(string payloadPath, string destinationDirectory)
        {
            var fullDestination = Path.GetFullPath(destinationDirectory);
            // The trailing separator makes the prefix test below exact. Without it, a destination
            // C:\a\x would also accept C:\a\xy\file.
            if (!fullDestination.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullDestination += Path.DirectorySeparatorChar;
            }

            using (var archive = ZipFile.OpenRead(payloadPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrWhiteSpace(entry.FullName))
                    {
                        continue;
                    }

                    // Zip entry names use forward slashes. Converting them gives a native relative
                    // path, which GetFullPath then normalizes, collapsing any .. segments.
                    var relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    var destinationPath = Path.GetFullPath(Path.Combine(fullDestination, relativePath));
                    if (!destinationPath.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Invalid TM Cleaner payload entry: " + entry.FullName);
                    }

                    // Names ending in / are directory entries that carry no data.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(destinationPath);
                        continue;
                    }

                    var parent = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    using (var source = entry.Open())
                    using (var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }

        /// <summary>
        /// LoadCoreAssembly is the only caller and holds LoadLock, so the flag check and set are
        /// not raced.
        /// </summary>
        private static void RegisterCoreAssemblyResolver()
        {
            if (_assemblyResolveRegistered)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveCoreAssembly;
            _assemblyResolveRegistered = true;
        }

        private static Assembly? ResolveCoreAssembly(object? sender, ResolveEventArgs args)
        {
            if (string.IsNullOrWhiteSpace(_runtimeDirectory))
            {
                return null;
            }

            AssemblyName assemblyName;
            try
            {
                assemblyName = new AssemblyName(args.Name);
            }
            catch
            {
                return null;
            }

            var candidate = Path.Combine(_runtimeDirectory, assemblyName.Name + ".dll");
            if (!File.Exists(candidate))
            {
                return null;
            }

            return Assembly.LoadFrom(candidate);
        }

        /// <summary>
        /// Prepends the folder to this process's PATH, so Windows DLL searches by file name also
        /// look there. The substring test skips the update when the folder text already appears.
        /// </summary>
        private static void AddRuntimeDirectoryToPath(string runtimeDirectory)
        {
            if (string.IsNullOrWhiteSpace(runtimeDirectory))
            {
                return;
            }

            var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            if (currentPath.IndexOf(runtimeDirectory, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            Environment.SetEnvironmentVariable("PATH", runtimeDirectory + Path.PathSeparator + currentPath);
        }

        /// <summary>
        /// Best effort: missing folders are skipped, and delete errors such as locked files are
        /// swallowed.
        /// </summary>
        private static void TryDeleteDirectory(string directory)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
            }
        }
    }
}
