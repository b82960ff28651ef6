// Stand-in for the phone's application lifetime service (Microsoft.Phone.Shell): the host (the
// phone program or a test) raises launching, activation, deactivation and closing through it, as
// the OS does; the application hears them through the events declared in its App.xaml. Also the
// controls' theme style key (kept only).
namespace Microsoft.Phone.Shell
{
    using System;

    /// <summary>The application was started anew.</summary>
    public class LaunchingEventArgs : EventArgs
    {
    }

    /// <summary>The application came back from being deactivated.</summary>
    public class ActivatedEventArgs : EventArgs
    {
        public bool IsApplicationInstancePreserved { get; set; }
    }

    /// <summary>The application was sent to the background.</summary>
    public class DeactivatedEventArgs : EventArgs
    {
    }

    /// <summary>The application is ending.</summary>
    public class ClosingEventArgs : EventArgs
    {
    }

    /// <summary>The application's lifetime events.</summary>
    public partial class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        /// <summary>Host: the application is started anew.</summary>
        public void RaiseLaunching()
        {
            if (this.Launching != null)
            {
                this.Launching(this, new LaunchingEventArgs());
            }
        }

        /// <summary>Host: the application comes back, with its instance kept or not.</summary>
        public void RaiseActivated(bool instancePreserved)
        {
            if (this.Activated != null)
            {
                this.Activated(this, new ActivatedEventArgs { IsApplicationInstancePreserved = instancePreserved });
            }
        }

        /// <summary>Host: the application goes to the background.</summary>
        public void RaiseDeactivated()
        {
            if (this.Deactivated != null)
            {
                this.Deactivated(this, new DeactivatedEventArgs());
            }
        }

        /// <summary>Host: the application ends.</summary>
        public void RaiseClosing()
        {
            if (this.Closing != null)
            {
                this.Closing(this, new ClosingEventArgs());
            }
        }
    }
}

namespace System.Windows
{
    using System.Collections;
    using System.Collections.Generic;

    public partial class Application
    {
        /// <summary>Services living as long as the application (its PhoneApplicationService).</summary>
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
    }
}

namespace Microsoft.Phone.Shell
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Media;

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public partial class PhoneApplicationService
    {
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
    }

    public enum ApplicationBarMode
    {
        Minimized
    }

    /// <summary>Whether the application bar's menu is shown.</summary>
    public class ApplicationBarStateChangedEventArgs : EventArgs
    {
        public bool IsMenuVisible { get; set; }
    }

    /// <summary>A page's application bar: icon buttons and menu items.</summary>
    public class ApplicationBar
    {
        public ApplicationBar()
        {
            this.IsVisible = true;
            this.Buttons = new List<object>();
            this.MenuItems = new List<object>();
        }

        public event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;

        public bool IsVisible { get; set; }
        public double Opacity { get; set; }
        public Color BackgroundColor { get; set; }
        public Color ForegroundColor { get; set; }
        public bool IsMenuEnabled { get; set; }
        public ApplicationBarMode Mode { get; set; }
        public IList Buttons { get; private set; }
        public IList MenuItems { get; private set; }
    }

    /// <summary>A menu item of the application bar.</summary>
    public class ApplicationBarMenuItem
    {
        public event EventHandler Click;

        public string Text { get; set; }

        /// <summary>Host: the item is tapped.</summary>
        public void RaiseClick()
        {
            if (this.Click != null)
            {
                this.Click(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>An icon button of the application bar.</summary>
    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }
}

namespace System.Windows.Controls
{
    public partial class Control
    {
        /// <summary>The key of the theme style that gives the control its template (kept only).</summary>
        protected object DefaultStyleKey { get; set; }
    }
}
