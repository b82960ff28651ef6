// Stand-in for the phone platform's basic containers (System.Windows.Controls): panels with
// children, content controls and user controls. No layout is computed.
namespace System.Windows.Controls
{
    using System.Collections.ObjectModel;
    using System.Windows.Markup;

    /// <summary>The children of a panel; adding sets the child's parent.</summary>
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        public UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            this.owner.Adopt(item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            this.owner.Release(this[index]);
            base.SetItem(index, item);
            this.owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            this.owner.Release(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (UIElement item in this)
            {
                this.owner.Release(item);
            }

            base.ClearItems();
        }
    }

    /// <summary>An element that holds children.</summary>
    [ContentProperty("Children")]
    public partial class Panel : FrameworkElement
    {
        public Panel()
        {
            this.Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }
        public System.Windows.Media.Brush Background { get; set; }
    }

    /// <summary>A panel that places children at Left/Top.</summary>
    public partial class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ZIndexProperty = DependencyProperty.RegisterAttached("ZIndex", typeof(int), typeof(Canvas), new PropertyMetadata(0));

        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
        public static int GetZIndex(UIElement element) { return (int)element.GetValue(ZIndexProperty); }
        public static void SetZIndex(UIElement element, int value) { element.SetValue(ZIndexProperty, value); }
    }

    /// <summary>A panel of rows and columns.</summary>
    public partial class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));

        public static int GetRow(FrameworkElement element) { return (int)element.GetValue(RowProperty); }
        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static int GetColumn(FrameworkElement element) { return (int)element.GetValue(ColumnProperty); }
        public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
    }

    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    /// <summary>A panel that stacks its children.</summary>
    public partial class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    /// <summary>A control: an element with text properties.</summary>
    public partial class Control : FrameworkElement
    {
        public System.Windows.Media.Brush Background { get; set; }
        public System.Windows.Media.Brush Foreground { get; set; }
        public double FontSize { get; set; }
        /// <summary>
        /// A plain property here: setting it raises no IsEnabledChanged and does not disable child
        /// elements, unlike the platform's dependency property.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>A control that shows one content object.</summary>
    [ContentProperty("Content")]
    public partial class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get
            {
                return this.content;
            }

            set
            {
                this.Release(this.content);
                this.content = value;
                this.Adopt(value);
            }
        }
    }

    /// <summary>A control whose content is built from its own XAML.</summary>
    [ContentProperty("Content")]
    public partial class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get
            {
                return this.content;
            }

            set
            {
                this.Release(this.content);
                this.content = value;
                this.Adopt(value);
            }
        }
    }
}

namespace System.Windows.Threading
{
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// The UI thread's queue. The host (the phone program or a test) runs it: whoever calls
    /// <see cref="Run"/> is the UI thread. BeginInvoke from any thread queues work there.
    /// </summary>
    public class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        private int uiThreadId = Thread.CurrentThread.ManagedThreadId;

        public bool CheckAccess()
        {
            return Thread.CurrentThread.ManagedThreadId == this.uiThreadId;
        }

        /// <summary>
        /// Returns nothing here, where the platform returns a DispatcherOperation. The action also
        /// waits until some thread calls Run, instead of being drained by the phone's own message
        /// loop.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (this.queue)
            {
                this.queue.Enqueue(a);
                Monitor.PulseAll(this.queue);
            }
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            this.BeginInvoke(() => d.DynamicInvoke(args));
        }

        internal void AddTimer(DispatcherTimer timer)
        {
            lock (this.queue)
            {
                if (!this.timers.Contains(timer))
                {
                    this.timers.Add(timer);
                }
            }
        }

        internal void RemoveTimer(DispatcherTimer timer)
        {
            lock (this.queue)
            {
                this.timers.Remove(timer);
            }
        }

        /// <summary>
        /// Runs queued work and due timers on the calling thread (which becomes the UI thread)
        /// for the given time; with a zero time, until nothing is queued.
        /// </summary>
        public void Run(TimeSpan time)
        {
            // Run has no counterpart on the platform's Dispatcher. Each call makes the calling
            // thread the one CheckAccess accepts, so the UI thread is whichever thread called Run
            // last.
            this.uiThreadId = Thread.CurrentThread.ManagedThreadId;
            DateTime end = DateTime.UtcNow + time;
            while (true)
            {
                Action next = null;
                DispatcherTimer due = null;
                lock (this.queue)
                {
                    if (this.queue.Count > 0)
                    {
                        next = this.queue.Dequeue();
                    }
                    else
                    {
                        DateTime now = DateTime.UtcNow;
                        due = this.timers.Find(t => t.Due <= now);
                        if (due == null)
                        {
                            if (now >= end)
                            {
                                return;
                            }

                            DateTime wake = end;
                            foreach (DispatcherTimer t in this.timers)
                            {
                                wake = t.Due < wake ? t.Due : wake;
                            }

                            Monitor.Wait(this.queue, wake - now);
                            continue;
                        }
                    }
                }

                try
                {
                    if (next != null)
                    {
                        next();
                    }
                    else
                    {
                        due.Fire();
                    }
                }
                catch (Exception ex) when (System.Windows.Application.Current != null && System.Windows.Application.Current.RaiseUnhandledException(ex))
                {
                    // The application handled it; an exception it leaves unhandled ends the run.
                }
            }
        }
    }

    /// <summary>A timer whose Tick runs on the UI thread.</summary>
    public class DispatcherTimer
    {
        public event EventHandler Tick;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        internal DateTime Due { get; private set; }

        /// <summary>
        /// Tick fires only while some thread is inside Dispatcher.Run, whereas the platform's timer
        /// ticks without anyone driving it.
        /// </summary>
        public void Start()
        {
            this.IsEnabled = true;
            this.Due = DateTime.UtcNow + this.Interval;
            System.Windows.Deployment.Current.Dispatcher.AddTimer(this);
        }

        public void Stop()
        {
            this.IsEnabled = false;
            System.Windows.Deployment.Current.Dispatcher.RemoveTimer(this);
        }

        internal void Fire()
        {
            this.Due = DateTime.UtcNow + this.Interval;
            if (this.Tick != null)
            {
                this.Tick(this, EventArgs.Empty);
            }
        }
    }
}
