// Stand-in for the phone platform's popup (System.Windows.Controls.Primitives.Popup): holds one
// child shown over the page while IsOpen.
namespace System.Windows.Controls.Primitives
{
    using System.Windows.Markup;

    /// <summary>Shows its child above the page while open.</summary>
    [ContentProperty("Child")]
    public class Popup : FrameworkElement
    {
        private UIElement child;

        public bool IsOpen { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        public UIElement Child
        {
            get
            {
                return this.child;
            }

            set
            {
                this.child = value;
                this.Adopt(value);
            }
        }
    }
}
