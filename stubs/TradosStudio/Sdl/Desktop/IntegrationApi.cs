// Stand-in for the Trados Studio host/SDK (Sdl.Desktop.IntegrationApi), written from the add-in's callers only.
// Not the vendor's SDK: members are the ones the add-in (and the stand-in start program) call.
using System;

namespace Sdl.Desktop.IntegrationApi
{
    /// <summary>A command the host shows as a ribbon button / context-menu entry; the host runs it through <see cref="Run"/>.</summary>
    public abstract class AbstractAction
    {
        protected abstract void Execute();

        /// <summary>Called by the host when the button, menu entry or shortcut is used.</summary>
        public void Run()
        {
            Execute();
        }
    }

    /// <summary>A group of actions on a ribbon tab ([RibbonGroup] + [RibbonGroupLayout]).</summary>
    public abstract class AbstractRibbonGroup
    {
    }

    /// <summary>A dockable view part; the host asks it for its content control after Initialize.</summary>
    public abstract class AbstractViewPartController
    {
        protected abstract void Initialize();

        protected abstract Interfaces.IUIControl GetContentControl();
    }

    /// <summary>Run once by the host at start-up for every class marked [ApplicationInitializer].</summary>
    public interface IApplicationInitializer
    {
        void Execute();
    }

    /// <summary>Gives the add-in the running host application object.</summary>
    public static class ApplicationHost<T> where T : class
    {
        private static T _application;

        /// <summary>Set by the start program; created on first use when no host set it.</summary>
        public static T Application
        {
            get { return _application ?? (_application = Activator.CreateInstance<T>()); }
            set { _application = value; }
        }
    }
}

namespace Sdl.Desktop.IntegrationApi.Interfaces
{
    /// <summary>Marks a WinForms control the host can dock as view-part content.</summary>
    public interface IUIControl
    {
    }
}
