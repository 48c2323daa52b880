using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Sdl.StandIn;
using Xunit;

namespace IxdeVel.Tests
{
    /// <summary>The start: the host stand-in loads the add-in from its folder, runs the initializers and lays out the actions.</summary>
    public class HostStartTests
    {
        [Fact]
        public void StartLoadsAddInRunsInitializersAndFindsRibbonAndEditorActions()
        {
            // A new GUID in the folder name gives each run an empty home, so nothing left by
            // earlier runs or by the real user profile is seen.
            string home = Path.Combine(Path.GetTempPath(), "ixhost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                var addIn = AddInLoader.Load();
                var log = new System.Collections.Generic.List<string>();

                var ran = addIn.RunInitializers(log.Add);

                Assert.Contains("IxdeVel.Copilot.TradosStudio.TmCleanerStartupInitializer", ran);
                Assert.Contains("IxdeVel.Copilot.TradosStudio.PluginCacheMaintenanceInitializer", ran);
                Assert.Equal(ran.Count, log.Count(l => l.StartsWith("[host] initializer ran: ", StringComparison.Ordinal)));

                var group = Assert.Single(addIn.RibbonGroups);
                Assert.Equal("IxdeVel TM Cleaner", group.Name);
                // Ordering by ZIndex makes the expected id lists follow menu position rather than
                // the order in which the add-in declared its actions.
                Assert.Equal(new[] { "IxdeVelCopilotTmCleanerWorkspace", "IxdeVelCopilotTmCleanerSettings" },
                    addIn.RibbonActions.OrderBy(a => a.ZIndex).Select(a => a.Id).ToArray());
                Assert.Equal(new[] { "IxdeVelCopilotPolish", "IxdeVelCopilotLQA", "IxdeVelCopilotExplain", "IxdeVelAiPolishSettings", "IxdeVelAiQaSettings" },
                    addIn.EditorContextMenuActions.OrderBy(a => a.ZIndex).Select(a => a.Id).ToArray());
                Assert.Equal("IxdeVelCopilotTmCleanerApplyFix", addIn.FindShortcut(Keys.Control | Keys.Shift | Keys.A).Id);
                Assert.Equal("IxdeVelCopilotPolish", addIn.FindShortcut(Keys.Alt | Keys.D3).Id);
            }
            finally
            {
                // Runs even when an assertion fails. If HOME was unset before, passing null
                // removes the variable again.
                Environment.SetEnvironmentVariable("HOME", oldHome);
            }
        }
    }
}
