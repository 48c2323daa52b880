// Stand-in for the Trados Studio host runtime (batch tasks), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sdl.Core.Settings;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.IntegrationApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.ProjectAutomation.AutomaticTasks;
using Sdl.ProjectAutomation.Core;
using Sdl.ProjectAutomation.FileBased;

namespace Sdl.StandIn
{
    /// <summary>The processors a task attached to one file, in the order added.</summary>
    public class MultiFileConverter : IMultiFileConverter
    {
        public List<IBilingualContentProcessor> Processors { get; } = new List<IBilingualContentProcessor>();

        public void AddBilingualProcessor(IBilingualContentProcessor processor)
        {
            Processors.Add(processor);
        }

        /// <summary>Chains the processors and runs them over every paragraph unit of the document.</summary>
        public void Run(BilingualDocument document, IBilingualContentMessageReporter reporter)
        {
            for (int i = 0; i < Processors.Count; i++)
            {
                // The last processor gets a null Output, and nothing here acts as the file writer
                // that ends Studio's converter chain; the file is written later by
                // BilingualDocument.Save from the model objects the processors changed in place.
                Processors[i].Output = i + 1 < Processors.Count ? Processors[i + 1] : null;
                if (Processors[i] is AbstractBilingualContentHandler handler)
                {
                    handler.ItemFactory = document.ItemFactory;
                    handler.MessageReporter = reporter;
                }
            }

            var first = Processors.FirstOrDefault();
            if (first == null)
            {
                return;
            }

            ContentRun.Run(first, document);
        }
    }

    /// <summary>What a task run did.</summary>
    public class TaskRunResult
    {
        public bool Succeeded { get; set; }
        public List<string> SavedFiles { get; } = new List<string>();
        public List<TaskMessage> Messages { get; set; } = new List<TaskMessage>();
    }

    internal static class ContentRun
    {
        public static void Run(IBilingualContentHandler handler, BilingualDocument document)
        {
            handler.Initialize(document);
            handler.SetFileProperties(document);
            foreach (var unit in document.ParagraphUnits)
            {
                handler.ProcessParagraphUnit(unit);
            }

            handler.FileComplete();
            handler.Complete();
        }
    }

    /// <summary>
    /// Runs an [AutomaticTask] of the add-in over bilingual files as Studio's batch run does:
    /// OnInitializeTask; per file ConfigureConverter, the processors over every paragraph unit,
    /// OnFileComplete (true: the file is saved); TaskComplete.
    /// </summary>
    public class AutomaticTaskRunner
    {
        private readonly List<Type> _types;

        public AutomaticTaskRunner(IEnumerable<Type> addInTypes)
        {
            _types = addInTypes.ToList();
        }

        public IEnumerable<Type> Tasks => _types.Where(t => !t.IsAbstract && t.IsDefined(typeof(AutomaticTaskAttribute), false));

        public Type FindTask(string taskId)
        {
            return Tasks.FirstOrDefault(t => string.Equals(t.GetCustomAttribute<AutomaticTaskAttribute>().Id, taskId, StringComparison.OrdinalIgnoreCase));
        }

        public TaskRunResult Run(string taskId, FileBasedProject project, IEnumerable<string> files, ISettingsBundle settings = null, Action<string> log = null)
        {
            var taskType = FindTask(taskId) ?? throw new ArgumentException("No [AutomaticTask] with id " + taskId);
            var result = new TaskRunResult();
            var messages = new MessageCollector(log);
            result.Messages = messages.Messages;

            var task = (AbstractFileContentProcessingAutomaticTask)Activator.CreateInstance(taskType);
            task.Project = project;
            task.Settings = settings ?? new SettingsBundle();
            var requires = taskType.GetCustomAttribute<RequiresSettingsAttribute>();
            if (requires != null && task.Settings is SettingsBundle bundle)
            {
                bundle.GetSettingsGroup(requires.SettingsType);
            }

            string origin = taskType.GetCustomAttribute<AutomaticTaskAttribute>().Name;
            try
            {
                Invoke(task, "OnInitializeTask");
                foreach (var path in files)
                {
                    messages.FilePath = path;
                    var document = BilingualDocument.Load(path);
                    // In a Studio project each file's language is set when the file is added. Here
                    // it comes from the document's target-language attribute, and a culture that
                    // matches no project target language, or an empty one, falls back to the first
                    // target language, or to null when the project has none.
                    var projectFile = project.AddFile(path, FindLanguage(project, document.TargetLanguage));
                    var converter = new MultiFileConverter();
                    Invoke(task, "ConfigureConverter", projectFile, converter);
                    converter.Run(document, messages);
                    if (task.OnFileComplete(projectFile, converter))
                    {
                        document.Save();
                        result.SavedFiles.Add(document.FilePath);
                    }
                }

                messages.FilePath = null;
                task.TaskComplete();
                result.Succeeded = true;
            }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                messages.Add(origin, ErrorLevel.Error, "Task failed: " + inner.Message, null);
            }

            return result;
        }

        private static Sdl.Core.Globalization.Language FindLanguage(FileBasedProject project, string cultureName)
        {
            var targets = project.GetProjectInfo().TargetLanguages ?? new Sdl.Core.Globalization.Language[0];
            return targets.FirstOrDefault(l => string.Equals(l.CultureInfo.Name, cultureName, StringComparison.OrdinalIgnoreCase))
                ?? targets.FirstOrDefault();
        }

        private static void Invoke(object target, string method, params object[] args)
        {
            // The base's protected virtual step, called with virtual dispatch (the task's override runs).
            typeof(AbstractFileContentProcessingAutomaticTask).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }
    }
}
