// Stand-in for what the pages call beside navigation: the share launchers (Microsoft.Phone.Tasks),
// whose text message or social-network status is kept in its Shown list for the phone program to
// print; the host's display settings (System.Windows.Interop); the mouse-leave event.
namespace Microsoft.Phone.Tasks
{
    using System.Collections.Generic;

    /// <summary>Opens the messaging editor with a text.</summary>
    public class SmsComposeTask
    {
        /// <summary>The messages shown so far.</summary>
        public static readonly List<SmsComposeTask> Shown = new List<SmsComposeTask>();

        public string Body { get; set; }

        public void Show()
        {
            lock (Shown)
            {
                Shown.Add(this);
            }
        }
    }

    /// <summary>Opens the social networks' status editor with a text.</summary>
    public class ShareStatusTask
    {
        /// <summary>The statuses shown so far.</summary>
        public static readonly List<ShareStatusTask> Shown = new List<ShareStatusTask>();

        public string Status { get; set; }

        public void Show()
        {
            lock (Shown)
            {
                Shown.Add(this);
            }
        }
    }
}

namespace System.Windows
{
    public partial class SilverlightHost
    {
        public Interop.Settings Settings { get; } = new Interop.Settings();
    }
}

namespace System.Windows.Interop
{
    /// <summary>The host's display settings.</summary>
    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Input
{
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
}

namespace System.Windows
{
    using System.Windows.Input;

    public partial class UIElement
    {
        /// <summary>The finger slides off the element (not raised: the host only taps).</summary>
        public event MouseEventHandler MouseLeave;
    }
}
