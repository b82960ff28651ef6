// Stand-in for the phone platform's plain controls (System.Windows.Controls): text, images,
// buttons, check boxes, text boxes, lists with item templates, progress bars and grid rows and
// columns. Nothing is drawn: the controls keep their values; a button raises Click when a tap is
// released on it (see Input.cs) and a list box selects the item that is pressed.
namespace System.Windows
{
    public enum TextWrapping
    {
        NoWrap,
        Wrap
    }

    public enum TextTrimming
    {
        None,
        WordEllipsis
    }

    /// <summary>A piece of XAML that is built anew for each item of a list.</summary>
    public class DataTemplate : DependencyObject
    {
        /// <summary>Builds one copy of the template's content (set by the XAML loader).</summary>
        internal Func<DependencyObject> Build;

        /// <summary>A new copy of the template's content.</summary>
        public DependencyObject LoadContent()
        {
            return this.Build == null ? null : this.Build();
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>A control that raises Click when a press is released on it.</summary>
    public class ButtonBase : ContentControl
    {
        public ButtonBase()
        {
            this.MouseLeftButtonUp += (sender, e) =>
            {
                if (this.IsEnabled)
                {
                    this.OnClick();
                }
            };
        }

        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            if (this.Click != null)
            {
                this.Click(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }
}

namespace System.Windows.Controls
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Windows.Controls.Primitives;
    using System.Windows.Markup;
    using System.Windows.Media;

    /// <summary>Border and padding of a control.</summary>
    public partial class Control
    {
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
    }

    /// <summary>The rows and columns of a grid (kept, not laid out).</summary>
    public partial class Grid
    {
        public Collection<RowDefinition> RowDefinitions { get; } = new Collection<RowDefinition>();
        public Collection<ColumnDefinition> ColumnDefinitions { get; } = new Collection<ColumnDefinition>();
    }

    public class RowDefinition : DependencyObject
    {
    }

    public class ColumnDefinition : DependencyObject
    {
    }

    /// <summary>A piece of text.</summary>
    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextTrimming TextTrimming { get; set; }
    }

    /// <summary>An image.</summary>
    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    /// <summary>A box that a tap checks or clears.</summary>
    public class CheckBox : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;

        protected override void OnClick()
        {
            this.IsChecked = this.IsChecked != true;
            base.OnClick();
        }
    }

    /// <summary>A text entry box; the host types by setting Text.</summary>
    public class TextBox : Control
    {
        public string Text { get; set; } = string.Empty;
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    /// <summary>The items of a list; changes rebuild the list's item elements.</summary>
    public class ItemCollection : Collection<object>
    {
        internal event Action Changed;

        /// <summary>Replaces all items by those of the source.</summary>
        internal void Reset(IEnumerable source)
        {
            this.Items.Clear();
            if (source != null)
            {
                foreach (object item in source)
                {
                    this.Items.Add(item);
                }
            }

            this.OnChanged();
        }

        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            this.OnChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            this.OnChanged();
        }

        protected override void SetItem(int index, object item)
        {
            base.SetItem(index, item);
            this.OnChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            this.OnChanged();
        }

        private void OnChanged()
        {
            if (this.Changed != null)
            {
                this.Changed();
            }
        }
    }

    /// <summary>
    /// A list of items, each shown by an element: an item that is an element shows itself, any
    /// other item a copy of ItemTemplate (a TextBlock of its text without one) whose DataContext is
    /// the item. The items come from Items or from ItemsSource (followed when it notifies changes).
    /// </summary>
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private readonly List<FrameworkElement> containers = new List<FrameworkElement>();
        private IEnumerable itemsSource;
        private DataTemplate itemTemplate;

        public ItemsControl()
        {
            this.Items = new ItemCollection();
            this.Items.Changed += this.Generate;
        }

        public ItemCollection Items { get; private set; }

        public IEnumerable ItemsSource
        {
            get
            {
                return this.itemsSource;
            }

            set
            {
                if (this.itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)this.itemsSource).CollectionChanged -= this.SourceChanged;
                }

                this.itemsSource = value;
                if (value is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)value).CollectionChanged += this.SourceChanged;
                }

                this.Items.Reset(value);
            }
        }

        public DataTemplate ItemTemplate
        {
            get
            {
                return this.itemTemplate;
            }

            set
            {
                this.itemTemplate = value;
                this.Generate();
            }
        }

        /// <summary>The elements that show the items, in order.</summary>
        internal IList<FrameworkElement> Containers
        {
            get { return this.containers; }
        }

        /// <summary>The element that shows an item.</summary>
        internal virtual FrameworkElement ContainerFor(object item)
        {
            FrameworkElement element = item as FrameworkElement;
            if (element == null)
            {
                element = this.itemTemplate == null ? new TextBlock { Text = item == null ? null : item.ToString() } : (FrameworkElement)this.itemTemplate.LoadContent();
                element.DataContext = item;
            }

            return element;
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Items.Reset(this.itemsSource);
        }

        /// <summary>Rebuilds the elements of all items.</summary>
        private void Generate()
        {
            foreach (FrameworkElement old in this.containers)
            {
                old.Parent = null;
            }

            this.containers.Clear();
            foreach (object item in this.Items)
            {
                FrameworkElement container = this.ContainerFor(item);
                this.containers.Add(container);
                this.Adopt(container);
            }
        }
    }

    /// <summary>A list whose pressed item becomes the selected one.</summary>
    public class ListBox : ItemsControl
    {
        private object selectedItem;

        /// <summary>The selected item, while it is in the list; else null.</summary>
        public object SelectedItem
        {
            get { return this.Items.Contains(this.selectedItem) ? this.selectedItem : null; }
            set { this.selectedItem = value; }
        }

        /// <summary>Items that are not ListBoxItems are shown in one, with the item as DataContext.</summary>
        internal override FrameworkElement ContainerFor(object item)
        {
            if (item is ListBoxItem)
            {
                return (ListBoxItem)item;
            }

            ListBoxItem container = new ListBoxItem { DataContext = item };
            container.Content = this.ItemTemplate == null ? (object)item : this.ItemTemplate.LoadContent();
            return container;
        }

        /// <summary>Selects the item shown by the container.</summary>
        internal void Select(ListBoxItem container)
        {
            int index = this.Containers.IndexOf(container);
            if (index >= 0)
            {
                this.SelectedItem = this.Items[index];
            }
        }
    }

    /// <summary>An item of a list box; pressing it selects it.</summary>
    public class ListBoxItem : ContentControl
    {
        public ListBoxItem()
        {
            this.MouseLeftButtonDown += (sender, e) =>
            {
                if (this.Parent is ListBox)
                {
                    ((ListBox)this.Parent).Select(this);
                }
            };
        }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>The items that left and joined a selection.</summary>
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            this.RemovedItems = removedItems;
            this.AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }
}
