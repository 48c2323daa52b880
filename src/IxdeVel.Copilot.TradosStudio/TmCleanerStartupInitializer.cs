/*
 * Runs when Studio starts, to undo layout state left by TM Cleaner panels and to schedule
 * background work. It rewrites each known Studio user settings file that mentions a TM Cleaner
 * view part or would open on the translation memory view, keeping a timestamped backup first. It
 * then queues two tasks on the thread pool. One extracts the core runtime 20 seconds later. The
 * other, only if an environment variable asks for it, opens the workspace window through the
 * captured UI context 8 seconds later. Failures are logged or written to a JSON report instead of
 * reaching Studio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Sdl.Desktop.IntegrationApi.Extensions;

namespace IxdeVel.Copilot.TradosStudio
{
    [ApplicationInitializer]
    public sealed class TmCleanerStartupInitializer : Sdl.Desktop.IntegrationApi.IApplicationInitializer
    {
        /// <summary>
        /// The three steps run in order, so an exception in the repair step skips both queuing
        /// steps. The finally block always logs the elapsed time and how many files were rewritten.
        /// </summary>
        public void Execute()
        {
            var stopwatch = Stopwatch.StartNew();
            var updatedSettings = 0;
            try
            {
                updatedSettings = TmCleanerStartupMaintenance.RepairStudioStartupState();
                TmCleanerStartupMaintenance.QueueDeferredMaintenance();
                TmCleanerStartupMaintenance.QueueClipboardSelfTestWindowIfRequested();
            }
            catch (Exception ex)
            {
                TmCleanerBootstrap.LogDebug("[TmCleanerStartup] Initializer failed: " + ex.Message);
            }
            finally
            {
                stopwatch.Stop();
                TmCleanerBootstrap.LogDebug("[TmCleanerStartup] Initializer finished in " + stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms. UpdatedSettings=" + updatedSettings.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }
    }

    internal static class TmCleanerStartupMaintenance
    {
        /// <summary>
        /// Counts only settings files that were actually rewritten; missing files add nothing.
        /// </summary>
        public static int RepairStudioStartupState()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                return 0;
            }

            var updated = 0;
            foreach (var path in ResolveStudioUserSettingsPaths(appData))
            {
                if (RepairStudioUserSettingsFile(path))
                {
                    updated++;
                }
            }

            return updated;
        }

        public static void QueueDeferredMaintenance()
        {
            // Fire-and-forget: the delay keeps the extraction out of Studio's startup. Exceptions
            // are logged inside the task because nothing awaits it.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                    TmCleanerBootstrap.PrepareCoreRuntime();
                }
                catch (Exception ex)
                {
                    TmCleanerBootstrap.LogDebug("[TmCleanerStartup] Deferred payload warmup skipped: " + ex.Message);
                }
            });
        }

        public static void QueueClipboardSelfTestWindowIfRequested()
        {
            var flag = Environment.GetEnvironmentVariable("IXDEVEL_TM_CLEANER_CLIPBOARD_SELFTEST");
            if (!(string.Equals(flag, "1", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Captured on the calling thread before Task.Run, because thread-pool code does not
            // carry this context. The Post below needs it to create the form on that thread.
            var uiContext = System.Threading.SynchronizationContext.Current;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
                    if (uiContext == null)
                    {
                        WriteClipboardSelfTestBootstrapFailure("Studio startup did not expose a UI synchronization context.");
                        return;
                    }

                    // Post queues the open on the captured context without waiting. ShowOrActivate
                    // logs its own failures, so this catch only sees errors thrown outside it.
                    uiContext.Post(_ =>
                    {
                        try
                        {
                            TmCleanerBootstrap.LogDebug("[TmCleanerClipboardSelfTest] Opening TM Cleaner workspace from startup.");
                            TmCleanerWorkspaceWindow.ShowOrActivate(suppressFailureDialog: true);
                        }
                        catch (Exception ex)
                        {
                            WriteClipboardSelfTestBootstrapFailure("Could not open TM Cleaner workspace: " + ex.Message);
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    WriteClipboardSelfTestBootstrapFailure("Startup self-test orchestration failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Writes a one-case failure report named tm-cleaner-clipboard-selftest.json to the temp
        /// folder, replacing any earlier report. The start and end times are the same instant, and
        /// write errors are swallowed.
        /// </summary>
        private static void WriteClipboardSelfTestBootstrapFailure(string message)
        {
            try
            {
                var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                var processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                var json = "{" +
                    "\"Status\":\"fail\"," +
                    "\"StartedAtUtc\":\"" + now + "\"," +
                    "\"CompletedAtUtc\":\"" + now + "\"," +
                    "\"StudioProcess\":\"" + JsonEscape(processName) + "\"," +
                    "\"Cases\":[{" +
                        "\"Name\":\"startup-open-tm-cleaner\"," +
                        "\"Passed\":false," +
                        "\"Message\":\"" + JsonEscape(message) + "\"" +
                    "}]" +
                "}";
                var path = Path.Combine(Path.GetTempPath(), "tm-cleaner-clipboard-selftest.json");
                File.WriteAllText(path, json, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Backslash is escaped first, so the backslashes added for quotes and control characters
        /// are not doubled. For example, a"b becomes a\"b. Only these five characters are handled.
        /// </summary>
        private static string JsonEscape(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// Candidate paths for four Studio releases under the roaming profile. Absent files are
        /// skipped by RepairStudioUserSettingsFile.
        /// </summary>
        private static string[] ResolveStudioUserSettingsPaths(string appData)
        {
            return new[]
            {
                Path.Combine(appData, "Trados", "Trados Studio", "Studio18", "UserSettings.xml"),
                Path.Combine(appData, "Trados", "Trados Studio", "Studio17", "UserSettings.xml"),
                Path.Combine(appData, "SDL", "SDL Trados Studio", "Studio16", "UserSettings.xml"),
                Path.Combine(appData, "SDL", "SDL Trados Studio", "Studio15", "UserSettings.xml")
            };
        }

        /// <summary>
        /// Returns true only when the file was changed and saved. Files over 5 MiB (5 * 1024 * 1024
        /// = 5,242,880 bytes) are left alone, and load or save errors are logged and return false.
        /// </summary>
        private static bool RepairStudioUserSettingsFile(string userSettingsPath)
        {
            if (string.IsNullOrWhiteSpace(userSettingsPath) || !File.Exists(userSettingsPath))
            {
                return false;
            }

            try
            {
                var file = new FileInfo(userSettingsPath);
                if (!file.Exists || file.Length > 5 * 1024 * 1024)
                {
                    return false;
                }

                // PreserveWhitespace keeps the file's original formatting when it is saved back.
                var document = new XmlDocument { PreserveWhitespace = true };
                document.Load(userSettingsPath);
                var changed = false;

                // ToList takes a snapshot, so removing nodes inside the loop does not disturb the
                // enumeration. Checking OuterXml as well means a marker in an attribute also
                // counts.
                foreach (XmlNode setting in document.SelectNodes("//Setting")?.Cast<XmlNode>().ToList() ?? new List<XmlNode>())
                {
                    if (ContainsTmCleanerLayoutMarker(setting.InnerText) ||
                        ContainsTmCleanerLayoutMarker(setting.InnerXml) ||
                        ContainsTmCleanerLayoutMarker(setting.OuterXml))
                    {
                        if (setting.ParentNode != null)
                        {
                            setting.ParentNode.RemoveChild(setting);
                            changed = true;
                        }
                    }
                }

                var activeView = document.SelectSingleNode("//SettingsGroup[@Id='sdl.desktop.platform.studiowindow']/Setting[@Id='ActiveView']");
                // Unless the keep flag is set, only an ActiveView equal to
                // TranslationMemoryManagerView (in any case) is replaced; other views stay as they
                // are.
                if (!ShouldKeepTranslationMemoryManagerStartupView() &&
                    activeView != null &&
                    string.Equals(activeView.InnerText, "TranslationMemoryManagerView", StringComparison.OrdinalIgnoreCase))
                {
                    activeView.InnerText = "ProjectsView";
                    changed = true;
                }

                if (!changed)
                {
                    return false;
                }

                // The backup is made before Save overwrites the original. A failed backup does not
                // stop the save.
                TryCreateBackup(userSettingsPath);
                document.Save(userSettingsPath);
                TmCleanerBootstrap.LogDebug("[TmCleanerStartup] Repaired Studio startup settings: " + userSettingsPath);
                return true;
            }
            catch (Exception ex)
            {
                TmCleanerBootstrap.LogDebug("[TmCleanerStartup] Could not repair Studio startup settings: " + userSettingsPath + " -> " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive substring test for any of the four view part ids. Null or blank input
        /// is false.
        /// </summary>
        private static bool ContainsTmCleanerLayoutMarker(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.IndexOf("IxdeVelCopilotTmCleanerViewPart", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("IxdeVelCopilotTmCleanerCompactCardViewPart", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("IxdeVelCopilotTmCleanerManualViewPart", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("IxdeVelCopilotTmCleanerManualCompactCardViewPart", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accepts 1, true or yes in any case. An unset variable or any other value lets the view
        /// be reset.
        /// </summary>
        private static bool ShouldKeepTranslationMemoryManagerStartupView()
        {
            var flag = Environment.GetEnvironmentVariable("IXDEVEL_KEEP_TM_MANAGER_STARTUP_VIEW");
            return string.Equals(flag, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(flag, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static void TryCreateBackup(string userSettingsPath)
        {
            try
            {
                // The timestamp has one-second resolution. A second repair within the same second
                // keeps the first backup instead of overwriting it.
                var backup = userSettingsPath + ".ixdevel_tmcleaner_startup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                if (!File.Exists(backup))
                {
                    File.Copy(userSettingsPath, backup, false);
                }
            }
            catch
            {
            }
        }
    }
}
