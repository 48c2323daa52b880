/*
 * Coordinates the saving of TM Cleaner workspace state at shutdown. Registered state services and
 * tracked in-flight save tasks live in static sets guarded by one lock, and registering a service
 * first hooks the AppDomain ProcessExit and DomainUnload events once. On either event, or on a
 * direct call to RequestShutdownAndFlush, the shutdown flag is set and every registered service is
 * flushed. Pending save tasks are then awaited up to a timeout, and the services are flushed
 * again. Flush and wait failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public static class TmCleanerLifecycleCoordinator
    {
        /// <summary>
        /// Guards both sets and both flags.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly HashSet<TmCleanerWorkspaceStateService> StateServices = new HashSet<TmCleanerWorkspaceStateService>();
        private static readonly HashSet<Task> InflightSaveTasks = new HashSet<Task>();

        private static bool _hooksRegistered;
        private static bool _shutdownRequested;

        /// <summary>
        /// Nothing here ever resets the flag, so once set it stays true.
        /// </summary>
        public static bool IsShutdownRequested
        {
            get
            {
                lock (SyncRoot)
                {
                    return _shutdownRequested;
                }
            }
        }

        public static void InitializeShutdownHooks()
        {
            lock (SyncRoot)
            {
                // Later calls return without subscribing again, so each event runs the shutdown
                // handler only once.
                if (_hooksRegistered)
                {
                    return;
                }

                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
                _hooksRegistered = true;
            }
        }

        public static void RegisterStateService(TmCleanerWorkspaceStateService stateService)
        {
            if (stateService == null)
            {
                return;
            }

            // Hooks are installed before the service is added, so every registered service is
            // covered by the exit flush.
            InitializeShutdownHooks();
            lock (SyncRoot)
            {
                StateServices.Add(stateService);
            }
        }

        public static void UnregisterStateService(TmCleanerWorkspaceStateService stateService)
        {
            if (stateService == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                StateServices.Remove(stateService);
            }
        }

        public static void TrackSaveTask(Task task)
        {
            if (task == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                InflightSaveTasks.Add(task);
            }

            // The continuation runs on any completion, including faulted or canceled tasks, and
            // runs at once for an already finished task, so the set only holds unfinished work.
            task.ContinueWith(delegate
            {
                UntrackSaveTask(task);
            }, TaskScheduler.Default);
        }

        public static void FlushAllState()
        {
            // Iterates a snapshot taken under the lock, so Flush runs outside the lock and
            // services may register or unregister meanwhile.
            foreach (var service in SnapshotStateServices())
            {
                TryFlush(service);
            }
        }

        public static void RequestShutdownAndFlush(TimeSpan waitTimeout)
        {
            lock (SyncRoot)
            {
                _shutdownRequested = true;
            }

            // Flushing, waiting for the tracked saves, then flushing again gives state changed
            // while those saves ran one more flush.
            FlushAllState();
            WaitInflightSaveTasks(waitTimeout);
            FlushAllState();
        }

        private static void WaitInflightSaveTasks(TimeSpan waitTimeout)
        {
            Task[] pending;
            lock (SyncRoot)
            {
                // Only unfinished tasks are copied. The wait happens outside the lock so that
                // completion continuations, which take the lock to untrack, are not blocked.
                pending = InflightSaveTasks.Where(x => x != null && !x.IsCompleted).ToArray();
            }

            if (pending.Length == 0)
            {
                return;
            }

            try
            {
                // A zero or negative timeout becomes 5 seconds. A timeout just returns from
                // WaitAll and is not reported.
                var timeout = waitTimeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : waitTimeout;
                // A faulted or canceled task makes WaitAll throw an AggregateException, which is
                // logged with its base message.
                Task.WaitAll(pending, timeout);
            }
            catch (AggregateException ex)
            {
                LogDebug("[TmCleaner] Save task wait encountered errors: " + ex.GetBaseException().Message);
            }
            catch (Exception ex)
            {
                LogDebug("[TmCleaner] Save task wait failed: " + ex.Message);
            }
        }

        private static TmCleanerWorkspaceStateService[] SnapshotStateServices()
        {
            lock (SyncRoot)
            {
                return StateServices.Where(x => x != null).ToArray();
            }
        }

        private static void TryFlush(TmCleanerWorkspaceStateService service)
        {
            if (service == null)
            {
                return;
            }

            try
            {
                service.Flush();
            }
            catch (Exception ex)
            {
                LogDebug("[TmCleaner] Workspace state flush failed: " + ex.Message);
            }
        }

        private static void UntrackSaveTask(Task task)
        {
            if (task == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                InflightSaveTasks.Remove(task);
            }
        }

        /// <summary>
        /// Both exit paths use the same 5-second wait for pending saves.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs e)
        {
            RequestShutdownAndFlush(TimeSpan.FromSeconds(5));
        }

        private static void OnDomainUnload(object sender, EventArgs e)
        {
            RequestShutdownAndFlush(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Resolves the logger type and its public static AppendDebugLog by name on each call and
        /// returns after a successful invoke. If the type or method is absent, or anything throws,
        /// the message goes to Debug.WriteLine instead, and exceptions from either path are
        /// swallowed.
        /// </summary>
        private static void LogDebug(string message)
        {
            try
            {
                var loggerType = Type.GetType("IxdeVel.Copilot.TradosStudio.LocalLogger, IxdeVel.Copilot.TradosStudio", throwOnError: false);
                if (loggerType != null)
                {
                    var method = loggerType.GetMethod("AppendDebugLog", BindingFlags.Public | BindingFlags.Static);
                    if (method != null)
                    {
                        method.Invoke(null, new object[] { message ?? string.Empty });
                        return;
                    }
                }
            }
            catch
            {
            }

            try
            {
                System.Diagnostics.Debug.WriteLine(message);
            }
            catch
            {
            }
        }
    }
}
