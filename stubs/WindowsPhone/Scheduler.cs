// Stand-in for the phone's scheduled actions (Microsoft.Phone.Scheduler): the service that keeps
// the registered periodic task, and the background agent that the OS runs for it. The host
// (the phone program or a test) can refuse registrations and runs the agent once as the OS does.
namespace Microsoft.Phone.Scheduler
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Xml.Linq;

    /// <summary>An action that the OS runs for the application.</summary>
    public class ScheduledAction
    {
        protected ScheduledAction(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>A task that runs the application's background agent.</summary>
    public class ScheduledTask : ScheduledAction
    {
        protected ScheduledTask(string name) : base(name)
        {
        }

        public string Description { get; set; }
    }

    /// <summary>A task that the OS runs about every 30 minutes.</summary>
    public class PeriodicTask : ScheduledTask
    {
        public PeriodicTask(string name) : base(name)
        {
        }
    }

    /// <summary>The actions registered with the OS, by name.</summary>
    public static class ScheduledActionService
    {
        private static readonly Dictionary<string, ScheduledAction> actions = new Dictionary<string, ScheduledAction>();

        /// <summary>Host: when set, Add refuses as the phone does when background tasks are turned off.</summary>
        public static bool Refuse { get; set; }

        public static void Add(ScheduledAction action)
        {
            if (Refuse)
            {
                throw new InvalidOperationException("BNS Error: The action is disabled");
            }

            lock (actions)
            {
                actions[action.Name] = action;
            }
        }

        public static ScheduledAction Find(string name)
        {
            lock (actions)
            {
                ScheduledAction action;
                return actions.TryGetValue(name, out action) ? action : null;
            }
        }

        public static void Remove(string name)
        {
            lock (actions)
            {
                actions.Remove(name);
            }
        }

        /// <summary>The registered actions of the given type.</summary>
        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction
        {
            lock (actions)
            {
                return actions.Values.OfType<T>().ToList();
            }
        }
    }

    /// <summary>The application's background agent: the OS calls OnInvoke, the agent calls NotifyComplete.</summary>
    public abstract class ScheduledTaskAgent
    {
        /// <summary>The time the OS gives a periodic agent.</summary>
        private static readonly TimeSpan TimeAllowed = TimeSpan.FromSeconds(25);

        private static volatile bool ended;

        /// <summary>
        /// True once the last agent run has called NotifyComplete (or run out of time): the OS has
        /// ended that agent, so what it still has queued (a tile update) is lost.
        /// </summary>
        internal static bool Ended
        {
            get { return ended; }
        }

        protected abstract void OnInvoke(ScheduledTask task);

        protected void NotifyComplete()
        {
            ended = true;
        }

        /// <summary>
        /// Host: runs the agent named in the application manifest (BackgroundServiceAgent's Type
        /// in its Source assembly) once for the registered periodic task, as the OS does: creates
        /// it, calls OnInvoke and runs the UI thread until NotifyComplete or 25 s. False when no
        /// periodic task is registered or the agent did not complete.
        /// </summary>
        public static bool RunOnce(Stream manifest)
        {
            PeriodicTask task = ScheduledActionService.GetActions<PeriodicTask>().FirstOrDefault();
            if (task == null)
            {
                return false;
            }

            XElement entry = XDocument.Load(manifest).Descendants().First(e => e.Name.LocalName == "BackgroundServiceAgent");
            Type type = Type.GetType((string)entry.Attribute("Type") + ", " + (string)entry.Attribute("Source"), true);
            if (Application.Current == null)
            {
                // the agent's own host process has an application object of its own
                new Application();
            }

            ended = false;
            ScheduledTaskAgent agent = (ScheduledTaskAgent)Activator.CreateInstance(type);
            agent.OnInvoke(task);
            DateTime end = DateTime.UtcNow + TimeAllowed;
            while (!ended && DateTime.UtcNow < end)
            {
                Deployment.Current.Dispatcher.Run(TimeSpan.FromMilliseconds(20));
            }

            bool completed = ended;
            ended = true;
            return completed;
        }
    }
}

namespace System.Windows
{
    /// <summary>An exception that no code caught.</summary>
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            this.ExceptionObject = ex;
            this.Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>The application's unhandled-exception event.</summary>
    public partial class Application
    {
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Tells the application of an exception no code caught; true when it handled it.</summary>
        internal bool RaiseUnhandledException(Exception ex)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            if (this.UnhandledException != null)
            {
                this.UnhandledException(this, args);
            }

            return args.Handled;
        }
    }
}
