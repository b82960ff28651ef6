// Stand-in for the phone's application frame and pages (Microsoft.Phone.Controls).
namespace Microsoft.Phone.Controls
{
    using System.Windows.Controls;

    /// <summary>The root frame that shows one page at a time.</summary>
    public partial class PhoneApplicationFrame : ContentControl
    {
        /// <summary>The frame fills the phone's screen.</summary>
        public PhoneApplicationFrame()
        {
            this.Width = 480;
            this.Height = 800;
        }
    }

    /// <summary>A page of the application.</summary>
    public partial class PhoneApplicationPage : UserControl
    {
    }
}
