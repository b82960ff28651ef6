// Stand-in for the phone platform's Silverlight core (System.Windows): the dependency-property
// system, the element tree, the application object and the one UI thread. Plain, no rendering:
// layout is not computed (ActualWidth/ActualHeight are Width/Height when set, else 0).
namespace System.Windows
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Windows.Media;
    using System.Windows.Resources;
    using System.Windows.Threading;

    /// <summary>Called when a dependency property's value changes.</summary>
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    /// <summary>Old and new value of a changed dependency property.</summary>
    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            this.Property = property;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    /// <summary>Default value and change callback of a dependency property.</summary>
    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            this.DefaultValue = defaultValue;
            this.PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    /// <summary>A property whose values are kept per object by the DependencyObject.</summary>
    public class DependencyProperty
    {
        public static readonly object UnsetValue = new object();
        private static readonly List<DependencyProperty> all = new List<DependencyProperty>();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata, bool attached)
        {
            this.Name = name;
            this.PropertyType = propertyType;
            this.OwnerType = ownerType;
            this.Metadata = metadata ?? new PropertyMetadata(null);
            this.IsAttached = attached;
            lock (all) { all.Add(this); }
        }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        public PropertyMetadata Metadata { get; private set; }
        public bool IsAttached { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata, false);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata, true);
        }

        /// <summary>The property registered as "Owner.Name" (owner by simple name), or null.</summary>
        public static DependencyProperty Find(string ownerName, string name)
        {
            lock (all)
            {
                return all.Find(p => p.Name == name && p.OwnerType.Name == ownerName);
            }
        }

        /// <summary>The default value: the metadata's, else the type's default.</summary>
        public object GetDefault()
        {
            if (this.Metadata.DefaultValue != null || !this.PropertyType.IsValueType)
            {
                return this.Metadata.DefaultValue;
            }

            return Activator.CreateInstance(this.PropertyType);
        }
    }

    /// <summary>An object that keeps dependency-property values and belongs to the UI thread.</summary>
    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        public bool CheckAccess()
        {
            return this.Dispatcher.CheckAccess();
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return this.values.TryGetValue(dp, out value) ? value : dp.GetDefault();
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object value;
            return this.values.TryGetValue(dp, out value) ? value : DependencyProperty.UnsetValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            object old = this.GetValue(dp);
            if (value != null && dp.PropertyType != typeof(object) && !dp.PropertyType.IsInstanceOfType(value))
            {
                value = Convert.ChangeType(value, Nullable.GetUnderlyingType(dp.PropertyType) ?? dp.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
            }

            this.values[dp] = value;
            if (!object.Equals(old, value) && dp.Metadata.PropertyChangedCallback != null)
            {
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, old, value));
            }
        }

        public void ClearValue(DependencyProperty dp)
        {
            object old = this.GetValue(dp);
            this.values.Remove(dp);
            object now = this.GetValue(dp);
            if (!object.Equals(old, now) && dp.Metadata.PropertyChangedCallback != null)
            {
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, old, now));
            }
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom)
            : this()
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) : this()
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#},{1:0.#}", this.X, this.Y);
        }
    }

    public struct Size
    {
        public Size(double width, double height) : this()
        {
            this.Width = width;
            this.Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    /// <summary>Keyed resources of an element or of the application.</summary>
    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get
            {
                object value;
                return this.TryGetValue(key, out value) ? value : null;
            }

            set
            {
                base[key] = value;
            }
        }
    }

    /// <summary>A visual element of the tree.</summary>
    public partial class UIElement : DependencyObject
    {
        public UIElement()
        {
            this.Opacity = 1.0;
            this.IsHitTestVisible = true;
        }

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; }
        public bool IsHitTestVisible { get; set; }
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public Projection Projection { get; set; }

        /// <summary>No layout is computed: the size is the element's set size.</summary>
        public Size RenderSize
        {
            get
            {
                FrameworkElement fe = this as FrameworkElement;
                return fe == null ? new Size() : new Size(fe.ActualWidth, fe.ActualHeight);
            }
        }
    }

    /// <summary>An element with a name, a size, resources and a data context.</summary>
    public partial class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool dataContextSet;

        public FrameworkElement()
        {
            this.Width = double.NaN;
            this.Height = double.NaN;
            this.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.VerticalAlignment = VerticalAlignment.Stretch;
            this.Resources = new ResourceDictionary();
        }

        public event RoutedEventHandler Loaded;

        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public ResourceDictionary Resources { get; set; }
        public Style Style { get; set; }

        /// <summary>The element that holds this one in the tree.</summary>
        public DependencyObject Parent { get; internal set; }

        /// <summary>The set width; else a stretched element's parent's width (not in a Canvas); else 0.</summary>
        public double ActualWidth
        {
            get { return !double.IsNaN(this.Width) ? this.Width : this.HorizontalAlignment == HorizontalAlignment.Stretch ? this.StretchedTo(p => p.ActualWidth) : 0; }
        }

        /// <summary>The set height; else a stretched element's parent's height (not in a Canvas); else 0.</summary>
        public double ActualHeight
        {
            get { return !double.IsNaN(this.Height) ? this.Height : this.VerticalAlignment == VerticalAlignment.Stretch ? this.StretchedTo(p => p.ActualHeight) : 0; }
        }

        private double StretchedTo(Func<FrameworkElement, double> size)
        {
            FrameworkElement parent = this.Parent as FrameworkElement;
            return parent == null || parent is System.Windows.Controls.Canvas ? 0 : size(parent);
        }

        /// <summary>The element's own data context, else the one of its parent.</summary>
        public object DataContext
        {
            get
            {
                if (this.dataContextSet)
                {
                    return this.dataContext;
                }

                FrameworkElement parent = this.Parent as FrameworkElement;
                return parent == null ? null : parent.DataContext;
            }

            set
            {
                this.dataContext = value;
                this.dataContextSet = true;
                Xaml.XamlLoader.RefreshBindings(this);
            }
        }

        /// <summary>Finds a named element in this element's tree.</summary>
        public object FindName(string name)
        {
            return Xaml.XamlLoader.FindName(this, name);
        }

        /// <summary>Raises Loaded for this element and its subtree (done by the host when it shows a tree).</summary>
        public void RaiseLoaded()
        {
            foreach (FrameworkElement child in Xaml.XamlLoader.ChildrenOf(this))
            {
                child.RaiseLoaded();
            }

            if (this.Loaded != null)
            {
                this.Loaded(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        /// <summary>Sets the parent of a child added to this element.</summary>
        protected internal void Adopt(object child)
        {
            FrameworkElement fe = child as FrameworkElement;
            if (fe != null)
            {
                fe.Parent = this;
                Xaml.XamlLoader.RefreshBindings(fe);
            }
        }

        /// <summary>Clears the parent of a child taken out of this element: it leaves the tree.</summary>
        protected internal void Release(object child)
        {
            FrameworkElement fe = child as FrameworkElement;
            if (fe != null && fe.Parent == this)
            {
                fe.Parent = null;
            }
        }
    }

    /// <summary>A style: kept by name only, setters are not applied.</summary>
    public class Style : DependencyObject
    {
        public Type TargetType { get; set; }
    }

    /// <summary>The handle of the application's host surface.</summary>
    public partial class SilverlightHost
    {
        internal SilverlightHost()
        {
            this.Content = new Content();
        }

        public Content Content { get; private set; }
    }

    /// <summary>The screen of the phone: 480 x 800.</summary>
    public class Content
    {
        public double ActualWidth
        {
            get { return 480; }
        }

        public double ActualHeight
        {
            get { return 800; }
        }
    }

    /// <summary>The running application.</summary>
    public partial class Application
    {
        public Application()
        {
            Current = this;
            this.Resources = new ResourceDictionary();
            this.Host = new SilverlightHost();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; private set; }

        /// <summary>Parses the XAML packaged under the URI into the given component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Xaml.XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>
        /// A packaged file: "/Assembly;component/path" from that assembly, "/path" from the
        /// application's assembly. Null when there is no such file.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            Stream stream = Xaml.XamlLoader.OpenResource(uriResource.OriginalString);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }
    }

    /// <summary>The deployment of the running application: holds the UI thread's dispatcher.</summary>
    public class Deployment
    {
        private static readonly Deployment current = new Deployment();

        private Deployment()
        {
            this.Dispatcher = new Dispatcher();
        }

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher { get; private set; }
    }
}

namespace System.Windows.Resources
{
    using System.IO;

    /// <summary>A packaged file's stream.</summary>
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            this.Stream = stream;
            this.ContentType = contentType;
        }

        public Stream Stream { get; private set; }
        public string ContentType { get; private set; }
    }
}

namespace System.Windows.Markup
{
    /// <summary>Names the property that a XAML element's children fill.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace System.Windows.Media
{
    /// <summary>Base of the render transforms.</summary>
    public partial class Transform : DependencyObject
    {
    }

    /// <summary>Base of the brushes.</summary>
    public partial class Brush : DependencyObject
    {
    }

    /// <summary>A brush of one colour.</summary>
    public partial class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            this.Color = color;
        }

        public Color Color { get; set; }
    }

    /// <summary>An ARGB colour.</summary>
    public partial struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    /// <summary>Base of the 3-D projections.</summary>
    public partial class Projection : DependencyObject
    {
    }
}

namespace System.Windows.Media
{
    /// <summary>Base of the image sources.</summary>
    public partial class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Base of the bitmaps.</summary>
    public partial class BitmapSource : ImageSource
    {
    }

    /// <summary>A bitmap named by a URI; the file is not decoded.</summary>
    public partial class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            this.UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Base of the animations and storyboards.</summary>
    public partial class Timeline : DependencyObject
    {
    }
}
