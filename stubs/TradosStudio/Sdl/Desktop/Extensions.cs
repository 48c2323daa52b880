// Stand-in for the Trados Studio host/SDK (Sdl.Desktop.IntegrationApi.Extensions), written from the add-in's callers only.
// The start program reads these attributes to build its ribbon, editor context menu and shortcuts.
using System;
using System.Windows.Forms;

namespace Sdl.Desktop.IntegrationApi.Extensions
{
    /// <summary>How a laid-out action shows: text, icon, large button (combinable).</summary>
    [Flags]
    public enum DisplayType
    {
        Default = 0,
        Caption = 1,
        Icon = 2,
        Large = 4
    }

    /// <summary>Marks an <see cref="AbstractAction"/> with its id, caption, tooltip and icon resource name.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ActionAttribute : Attribute
    {
        public ActionAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
    }

    /// <summary>Places an action in a location (a ribbon group type or a default context menu) at a position.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ActionLayoutAttribute : Attribute
    {
        public ActionLayoutAttribute(Type locationType, int zIndex)
        {
            LocationType = locationType;
            ZIndex = zIndex;
        }

        public Type LocationType { get; private set; }
        public int ZIndex { get; private set; }
        public DisplayType DisplayType { get; set; }
    }

    /// <summary>Keyboard shortcut of an action.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ShortcutAttribute : Attribute
    {
        public ShortcutAttribute(Keys keys)
        {
            Keys = keys;
        }

        public Keys Keys { get; private set; }
    }

    /// <summary>Declares a ribbon group (an <see cref="AbstractRibbonGroup"/>) with its id and caption.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class RibbonGroupAttribute : Attribute
    {
        public RibbonGroupAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
        public string Name { get; set; }
    }

    /// <summary>Places a ribbon group on a ribbon tab.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonGroupLayoutAttribute : Attribute
    {
        public Type LocationByType { get; set; }
    }

    /// <summary>Marks an <see cref="IApplicationInitializer"/> the host runs at start-up.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ApplicationInitializerAttribute : Attribute
    {
    }
}
