// Stand-in for the Trados Studio host: the part of the start program that loads an add-in assembly by reflection,
// runs its [ApplicationInitializer]s and reads its [Action]/[ActionLayout]/[Shortcut]/[RibbonGroup] declarations.
// Written from the add-in's callers; it lives in the stand-in assembly so the start program and the tests share it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations;

namespace Sdl.StandIn
{
    /// <summary>One [Action] class of the add-in with its layout and shortcut.</summary>
    public sealed class AddInAction
    {
        public Type Type { get; internal set; }
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public string Icon { get; internal set; }
        public Keys Shortcut { get; internal set; }
        /// <summary>Layout location (a ribbon group type or a default context-menu type); null when the action has no layout.</summary>
        public Type Location { get; internal set; }
        public int ZIndex { get; internal set; }
        public DisplayType DisplayType { get; internal set; }

        public string Caption
        {
            get { return string.IsNullOrWhiteSpace(Name) ? Id : Name; }
        }

        public bool IsInRibbonGroup
        {
            get { return Location != null && typeof(AbstractRibbonGroup).IsAssignableFrom(Location); }
        }

        public bool IsInEditorContextMenu
        {
            get { return Location == typeof(TranslationStudioDefaultContextMenus.EditorDocumentContextMenuLocation); }
        }

        /// <summary>Creates the action and runs it, as the host does for a click, menu entry or shortcut.</summary>
        public void Run()
        {
            var action = (AbstractAction)Activator.CreateInstance(Type, true);
            action.Run();
        }
    }

    /// <summary>One [RibbonGroup] of the add-in and the actions laid out in it.</summary>
    public sealed class AddInRibbonGroup
    {
        public Type Type { get; internal set; }
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public Type Tab { get; internal set; }
        public List<AddInAction> Actions { get; internal set; }
    }

    /// <summary>An add-in assembly loaded the way Studio loads a plug-in.</summary>
    public sealed class AddInLoader
    {
        public const string AddInAssemblyFileName = "IxdeVel.Copilot.TradosStudio.dll";

        private AddInLoader(Assembly assembly)
        {
            Assembly = assembly;
            Types = GetLoadableTypes(assembly);
            Actions = Types
                .Where(t => !t.IsAbstract && typeof(AbstractAction).IsAssignableFrom(t))
                .Select(CreateAction)
                .Where(a => a != null)
                .OrderBy(a => a.ZIndex)
                .ToList();
            RibbonGroups = Types
                .Where(t => !t.IsAbstract && typeof(AbstractRibbonGroup).IsAssignableFrom(t))
                .Select(t => new AddInRibbonGroup
                {
                    Type = t,
                    Id = t.GetCustomAttribute<RibbonGroupAttribute>()?.Id ?? t.Name,
                    Name = t.GetCustomAttribute<RibbonGroupAttribute>()?.Name ?? t.Name,
                    Tab = t.GetCustomAttributes<RibbonGroupLayoutAttribute>().Select(l => l.LocationByType).FirstOrDefault(),
                    Actions = Actions.Where(a => a.Location == t).ToList()
                })
                .ToList();
        }

        public Assembly Assembly { get; private set; }
        public IList<Type> Types { get; private set; }
        public IList<AddInAction> Actions { get; private set; }
        public IList<AddInRibbonGroup> RibbonGroups { get; private set; }

        public IEnumerable<AddInAction> RibbonActions
        {
            get { return Actions.Where(a => a.IsInRibbonGroup); }
        }

        public IEnumerable<AddInAction> EditorContextMenuActions
        {
            get { return Actions.Where(a => a.IsInEditorContextMenu); }
        }

        /// <summary>Loads the add-in from the given folder (default: the folder of the running program).</summary>
        public static AddInLoader Load(string folder = null)
        {
            folder = string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
            return FromAssembly(Assembly.LoadFrom(Path.Combine(folder, AddInAssemblyFileName)));
        }

        public static AddInLoader FromAssembly(Assembly assembly)
        {
            return new AddInLoader(assembly);
        }

        public AddInAction FindAction(string id)
        {
            return Actions.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public AddInAction FindShortcut(Keys keyData)
        {
            return Actions.FirstOrDefault(a => a.Shortcut != Keys.None && a.Shortcut == keyData);
        }

        /// <summary>Runs every [ApplicationInitializer]; one log line per initializer. Returns the names of those that ran.</summary>
        public List<string> RunInitializers(Action<string> log)
        {
            var ran = new List<string>();
            foreach (var type in Types.Where(t => !t.IsAbstract
                                                  && typeof(IApplicationInitializer).IsAssignableFrom(t)
                                                  && t.IsDefined(typeof(ApplicationInitializerAttribute), false)))
            {
                try
                {
                    var initializer = (IApplicationInitializer)Activator.CreateInstance(type, true);
                    initializer.Execute();
                    ran.Add(type.FullName);
                    log?.Invoke("[host] initializer ran: " + type.FullName);
                }
                catch (Exception ex)
                {
                    log?.Invoke("[host] initializer failed: " + type.FullName + ": " + (ex.InnerException ?? ex).Message);
                }
            }

            return ran;
        }

        private static AddInAction CreateAction(Type type)
        {
            var action = type.GetCustomAttribute<ActionAttribute>();
            if (action == null)
            {
                return null;
            }

            var layout = type.GetCustomAttributes<ActionLayoutAttribute>().FirstOrDefault();
            return new AddInAction
            {
                Type = type,
                Id = action.Id,
                Name = action.Name,
                Description = action.Description,
                Icon = action.Icon,
                Shortcut = type.GetCustomAttribute<ShortcutAttribute>()?.Keys ?? Keys.None,
                Location = layout?.LocationType,
                ZIndex = layout?.ZIndex ?? int.MaxValue,
                DisplayType = layout?.DisplayType ?? DisplayType.Default
            };
        }

        private static IList<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToList();
            }
        }
    }
}
