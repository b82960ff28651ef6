// Stand-in for the phone toolkit's controls (Microsoft.Phone.Controls, toolkit assembly): ListPicker,
// ToggleSwitch, ContextMenu with its MenuItem and ContextMenuService. Plain, no rendering: a tap
// on a picker item selects it, a tap on a switch turns it, a hold on a menu's owner opens the menu
// and a tap on one of its items clicks it and closes the menu.
namespace Microsoft.Phone.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>A picker of one of its items.</summary>
    public class ListPicker : ItemsControl
    {
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public object Header { get; set; }

        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }

            set
            {
                object old = this.selectedItem;
                this.selectedItem = value;
                if (old != value && this.SelectionChanged != null)
                {
                    this.SelectionChanged(this, new SelectionChangedEventArgs(new[] { old }, new[] { value }));
                }
            }
        }
    }

    /// <summary>An item of a ListPicker: a tap selects it.</summary>
    public class ListPickerItem : ContentControl
    {
        public ListPickerItem()
        {
            this.Tap += (sender, e) =>
            {
                ListPicker picker = this.Parent as ListPicker;
                if (picker != null)
                {
                    picker.SelectedItem = this;
                }
            };
        }
    }

    /// <summary>An on/off switch: a tap turns it and raises Click.</summary>
    public class ToggleSwitch : ContentControl
    {
        public ToggleSwitch()
        {
            this.IsChecked = false;
            this.Tap += (sender, e) =>
            {
                this.IsChecked = this.IsChecked != true;
                if (this.Click != null)
                {
                    this.Click(this, new RoutedEventArgs { OriginalSource = this });
                }
            };
        }

        public event RoutedEventHandler Click;

        public object Header { get; set; }

        public bool? IsChecked { get; set; }
    }

    /// <summary>A menu of items that a hold on its owner opens.</summary>
    public class ContextMenu : ItemsControl
    {
        private DependencyObject owner;
        private bool isOpen;

        public event RoutedEventHandler Opened;

        public event RoutedEventHandler Closed;

        /// <summary>The element whose hold opens the menu.</summary>
        public DependencyObject Owner
        {
            get
            {
                return this.owner;
            }

            set
            {
                if (this.owner is UIElement)
                {
                    ((UIElement)this.owner).Hold -= this.OwnerHold;
                }

                this.owner = value;
                if (this.owner is UIElement)
                {
                    ((UIElement)this.owner).Hold += this.OwnerHold;
                }
            }
        }

        public bool IsOpen
        {
            get
            {
                return this.isOpen;
            }

            set
            {
                if (this.isOpen != value)
                {
                    this.isOpen = value;
                    RoutedEventHandler handler = value ? this.Opened : this.Closed;
                    if (handler != null)
                    {
                        handler(this, new RoutedEventArgs { OriginalSource = this });
                    }
                }
            }
        }

        private void OwnerHold(object sender, GestureEventArgs e)
        {
            this.IsOpen = true;
        }
    }

    /// <summary>An item of a ContextMenu: a tap raises Click and closes the menu.</summary>
    public class MenuItem : Control
    {
        public MenuItem()
        {
            this.Tap += (sender, e) =>
            {
                if (this.Click != null)
                {
                    this.Click(this, new RoutedEventArgs { OriginalSource = this });
                }

                ContextMenu menu = this.Parent as ContextMenu;
                if (menu != null)
                {
                    menu.IsOpen = false;
                }
            };
        }

        public event RoutedEventHandler Click;

        public object Header { get; set; }
    }

    /// <summary>Attaches a ContextMenu to an element.</summary>
    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu",
            typeof(ContextMenu),
            typeof(ContextMenuService),
            new PropertyMetadata(null, (d, e) =>
            {
                if (e.OldValue != null)
                {
                    ((ContextMenu)e.OldValue).Owner = null;
                }

                if (e.NewValue != null)
                {
                    ((ContextMenu)e.NewValue).Owner = d;
                }
            }));
    }
}
