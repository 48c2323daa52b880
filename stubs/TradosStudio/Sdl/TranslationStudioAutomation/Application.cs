// Stand-in for the Trados Studio host/SDK (Sdl.TranslationStudioAutomation.IntegrationApi), written from the add-in's callers only.
// The application object hands out one controller per type; the start program fills them (open document, project, TM view).
using System;
using System.Collections.Generic;
using Sdl.Desktop.IntegrationApi;

namespace Sdl.TranslationStudioAutomation.IntegrationApi.Internal
{
    /// <summary>The running Studio application: one controller instance per controller type.</summary>
    public class SdlTradosStudioApplication
    {
        private readonly Dictionary<Type, object> _controllers = new Dictionary<Type, object>();

        public T GetController<T>() where T : class
        {
            lock (_controllers)
            {
                object controller;
                if (!_controllers.TryGetValue(typeof(T), out controller))
                {
                    controller = Activator.CreateInstance(typeof(T), true);
                    _controllers[typeof(T)] = controller;
                }

                return (T)controller;
            }
        }
    }
}

namespace Sdl.TranslationStudioAutomation.IntegrationApi
{
    /// <summary>Static entry to the running application (same object as ApplicationHost&lt;SdlTradosStudioApplication&gt;.Application).</summary>
    public static class SdlTradosStudio
    {
        public static Internal.SdlTradosStudioApplication Application
        {
            get { return ApplicationHost<Internal.SdlTradosStudioApplication>.Application; }
        }
    }
}

namespace Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations
{
    /// <summary>Default context-menu locations an action can be laid out in.</summary>
    public static class TranslationStudioDefaultContextMenus
    {
        /// <summary>The editor's document (segment grid) context menu.</summary>
        public sealed class EditorDocumentContextMenuLocation
        {
        }
    }

    /// <summary>Default ribbon tabs a ribbon group can be laid out on.</summary>
    public static class TranslationStudioDefaultRibbonTabs
    {
        public sealed class HomeRibbonTabLocation
        {
        }
    }
}
