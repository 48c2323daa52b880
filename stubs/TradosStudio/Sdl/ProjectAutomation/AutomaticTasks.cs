// Stand-in for the Trados Studio SDK (Sdl.ProjectAutomation.AutomaticTasks), written from the add-in's callers; not the vendor's code.
using System;
using Sdl.Core.Settings;
using Sdl.FileTypeSupport.Framework.IntegrationApi;
using Sdl.ProjectAutomation.Core;

namespace Sdl.ProjectAutomation.AutomaticTasks
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutomaticTaskAttribute : Attribute
    {
        public AutomaticTaskAttribute(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public AutomaticTaskFileType GeneratedFileType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AutomaticTaskSupportedFileTypeAttribute : Attribute
    {
        public AutomaticTaskSupportedFileTypeAttribute(AutomaticTaskFileType fileType)
        {
            FileType = fileType;
        }

        public AutomaticTaskFileType FileType { get; private set; }
    }

    /// <summary>The settings group a task reads and the page that edits it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RequiresSettingsAttribute : Attribute
    {
        public RequiresSettingsAttribute(Type settingsType, Type settingsPageType)
        {
            SettingsType = settingsType;
            SettingsPageType = settingsPageType;
        }

        public Type SettingsType { get; private set; }
        public Type SettingsPageType { get; private set; }
    }

    /// <summary>
    /// A task run over the project's files: OnInitializeTask, then per file ConfigureConverter,
    /// the conversion, OnFileComplete; finally TaskComplete. The runner sets Project and Settings.
    /// </summary>
    public abstract class AbstractFileContentProcessingAutomaticTask
    {
        public IProject Project { get; set; }

        public ISettingsBundle Settings { get; set; }

        public T GetSetting<T>() where T : ISettingsGroup, new()
        {
            if (Settings == null)
            {
                Settings = new SettingsBundle();
            }

            return Settings.GetSettingsGroup<T>();
        }

        protected virtual void OnInitializeTask()
        {
        }

        protected abstract void ConfigureConverter(ProjectFile projectFile, IMultiFileConverter multiFileConverter);

        public virtual bool OnFileComplete(ProjectFile projectFile, IMultiFileConverter multiFileConverter)
        {
            return true;
        }

        public virtual void Cancel(bool doRollback)
        {
        }

        public virtual void TaskComplete()
        {
        }
    }
}
