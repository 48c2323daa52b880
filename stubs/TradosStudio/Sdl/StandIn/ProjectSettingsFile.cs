// Stand-in for the Trados Studio host runtime: the project's task settings bundle, kept in one file in the project's
// folder (values only, by settings group type and setting id). The host's settings page reads it and writes it on OK;
// a task run reads it. Written from the add-in's callers; not the vendor's code.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Sdl.Core.Settings;
using Sdl.ProjectAutomation.FileBased;

namespace Sdl.StandIn
{
    public static class ProjectSettingsFile
    {
        private const string FileName = "project.settings.xml";

        private static string PathOf(FileBasedProject project)
        {
            return Path.Combine(project.GetProjectInfo().LocalProjectFolder, FileName);
        }

        public static SettingsBundle Load(FileBasedProject project)
        {
            var bundle = new SettingsBundle();
            string path = PathOf(project);
            if (File.Exists(path))
            {
                foreach (var group in XDocument.Load(path).Root.Elements("group"))
                {
                    bundle.Stored[(string)group.Attribute("type")] = group.Elements("setting").ToDictionary(x => (string)x.Attribute("id"), x => x.Value);
                }
            }

            return bundle;
        }

        public static void Save(FileBasedProject project, SettingsBundle bundle)
        {
            foreach (var group in bundle.Groups.Where(x => x.Value is SettingsGroup))
            {
                bundle.Stored[group.Key.FullName] = ((SettingsGroup)group.Value).Values.ToDictionary(x => x.Key, x => Convert.ToString(x.Value, CultureInfo.InvariantCulture));
            }

            new XDocument(new XElement("settings", bundle.Stored.Select(group => new XElement("group", new XAttribute("type", group.Key),
                group.Value.Select(x => new XElement("setting", new XAttribute("id", x.Key), x.Value)))))).Save(PathOf(project));
        }
    }
}
