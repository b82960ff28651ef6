// Stand-in for the phone platform's touch and key input (System.Windows.Input). There is no touch
// screen: the host (the phone program or a test) delivers input to an element with
// UIElement.RaiseTap / RaiseHold / RaiseKeyDown / RaiseKeyUp. Each event bubbles from that element
// up through its parents until a handler sets Handled. Focus is kept by FocusManager.
namespace System.Windows.Input
{
    /// <summary>A tap or hold at a point of the screen.</summary>
    public class GestureEventArgs : RoutedEventArgs
    {
        private readonly Point position;

        internal GestureEventArgs(Point position)
        {
            this.position = position;
        }

        public bool Handled { get; set; }

        /// <summary>No layout is computed: the point the host gave, whatever the element.</summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return this.position;
        }
    }

    /// <summary>A pointer event.</summary>
    public class MouseEventArgs : RoutedEventArgs
    {
    }

    /// <summary>A pointer press or release.</summary>
    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    /// <summary>A hardware or keyboard key.</summary>
    public class KeyEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public Key Key { get; internal set; }
        public int PlatformKeyCode { get; internal set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum Key
    {
        None = 0,
        Enter = 3,
        Unknown = 255
    }

    /// <summary>Knows the element that has the focus.</summary>
    public static class FocusManager
    {
        internal static UIElement Focused;

        /// <summary>The element that has the focus, or null (used by the host to deliver keys).</summary>
        public static object GetFocusedElement()
        {
            return Focused;
        }
    }
}

namespace System.Windows
{
    using System.Windows.Input;

    /// <summary>Input events of the elements, and the host's ways to deliver input.</summary>
    public partial class UIElement
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> Hold;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        /// <summary>A finger touches and lifts on this element: press, release and tap, each bubbling.</summary>
        public void RaiseTap(Point position)
        {
            MouseButtonEventArgs down = new MouseButtonEventArgs { OriginalSource = this };
            this.Bubble(u => { if (u.MouseLeftButtonDown != null) u.MouseLeftButtonDown(u, down); return down.Handled; });
            MouseButtonEventArgs up = new MouseButtonEventArgs { OriginalSource = this };
            this.Bubble(u => { if (u.MouseLeftButtonUp != null) u.MouseLeftButtonUp(u, up); return up.Handled; });
            GestureEventArgs tap = new GestureEventArgs(position) { OriginalSource = this };
            this.Bubble(u => { if (u.Tap != null) u.Tap(u, tap); return tap.Handled; });
        }

        /// <summary>A finger rests on this element: Hold bubbles.</summary>
        public void RaiseHold(Point position)
        {
            GestureEventArgs hold = new GestureEventArgs(position) { OriginalSource = this };
            this.Bubble(u => { if (u.Hold != null) u.Hold(u, hold); return hold.Handled; });
        }

        /// <summary>A key goes down on this element (usually the focused one): KeyDown bubbles.</summary>
        public void RaiseKeyDown(Key key, int platformKeyCode)
        {
            KeyEventArgs e = new KeyEventArgs { OriginalSource = this, Key = key, PlatformKeyCode = platformKeyCode };
            this.Bubble(u => { if (u.KeyDown != null) u.KeyDown(u, e); return e.Handled; });
        }

        /// <summary>A key comes up on this element: KeyUp bubbles.</summary>
        public void RaiseKeyUp(Key key, int platformKeyCode)
        {
            KeyEventArgs e = new KeyEventArgs { OriginalSource = this, Key = key, PlatformKeyCode = platformKeyCode };
            this.Bubble(u => { if (u.KeyUp != null) u.KeyUp(u, e); return e.Handled; });
        }

        /// <summary>Moves the focus here: LostFocus on the old element, GotFocus on this one.</summary>
        internal void TakeFocus()
        {
            UIElement old = FocusManager.Focused;
            if (old == this)
            {
                return;
            }

            FocusManager.Focused = this;
            if (old != null && old.LostFocus != null)
            {
                old.LostFocus(old, new RoutedEventArgs { OriginalSource = old });
            }

            if (this.GotFocus != null)
            {
                this.GotFocus(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        /// <summary>Calls raise for this element and each parent until it returns true (handled).</summary>
        private void Bubble(Func<UIElement, bool> raise)
        {
            DependencyObject d = this;
            while (d != null)
            {
                UIElement u = d as UIElement;
                if (u != null && raise(u))
                {
                    return;
                }

                FrameworkElement fe = d as FrameworkElement;
                d = fe == null ? null : fe.Parent;
            }
        }
    }
}

namespace System.Windows.Controls
{
    /// <summary>Focus of a control.</summary>
    public partial class Control
    {
        /// <summary>Gives this control the focus; false when it is disabled.</summary>
        public bool Focus()
        {
            if (!this.IsEnabled)
            {
                return false;
            }

            this.TakeFocus();
            return true;
        }
    }
}
