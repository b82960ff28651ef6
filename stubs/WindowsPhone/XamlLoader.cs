// Stand-in for the phone platform's runtime XAML parser: builds a component's element tree from
// the XAML embedded under "/<Assembly>;component/<path>", and finds packaged files.
// Elements are types by name (the default XAML namespace stands for the System.Windows namespaces
// below, "clr-namespace:Ns;assembly=..." for Ns in any loaded assembly); attributes set properties
// (text converted to the property's type), attached properties (Owner.Name: the owner's static
// SetName, else its NameProperty) and events (wired to the component's method of that name);
// property elements set or fill properties; child elements fill the [ContentProperty]; Resources
// take x:Key or x:Name; {StaticResource key} looks in the resources of the elements being built,
// then the application's (an unknown key leaves the attribute out: such resources only style);
// {Binding Path} is one-way from DataContext; DataTemplate keeps its XAML to build per item.
// Each component (and each template copy) has its own table of x:Names, read by FindName.
// Unknown attributes only style and are ignored; an unknown element is an error.
namespace System.Windows.Xaml
{
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml.Linq;

    /// <summary>Loads XAML into components and walks the element tree.</summary>
    public static class XamlLoader
    {
        private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        private static readonly string[] DefaultNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes", "System.Windows.Documents"
        };

        /// <summary>The x:Names of each name scope (a component or a template copy), by its owner.</summary>
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> nameTables = new ConditionalWeakTable<object, Dictionary<string, object>>();

        /// <summary>The owner of the name scope that each built object belongs to.</summary>
        private static readonly ConditionalWeakTable<object, object> scopes = new ConditionalWeakTable<object, object>();

        /// <summary>The bindings that read the DataContext of an element.</summary>
        private static readonly ConditionalWeakTable<FrameworkElement, List<Binding>> bindings = new ConditionalWeakTable<FrameworkElement, List<Binding>>();

        /// <summary>Builds the element tree of the XAML under the URI into the component.</summary>
        public static void Load(object component, Uri resourceLocator)
        {
            XElement root;
            using (Stream stream = OpenResource(resourceLocator.OriginalString))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("XAML: nothing is packaged under " + resourceLocator);
                }

                root = XDocument.Load(stream).Root;
            }

            // Types named by clr-namespace prefixes may live in assemblies not loaded yet.
            foreach (AssemblyName name in component.GetType().Assembly.GetReferencedAssemblies())
            {
                Assembly.Load(name);
            }

            new Builder(component, component, new List<FrameworkElement>(), resourceLocator.OriginalString).Fill(component, root, null);
        }

        /// <summary>
        /// Opens a packaged file: "/Assembly;component/path" from that assembly's embedded
        /// resources, "/path" or "path" from the application's assembly. Null when missing.
        /// </summary>
        public static Stream OpenResource(string uri)
        {
            string name = uri.StartsWith("/") ? uri : "/" + uri;
            int sep = name.IndexOf(";component/", StringComparison.Ordinal);
            Assembly assembly;
            if (sep > 0)
            {
                string assemblyName = name.Substring(1, sep - 1);
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
                if (assembly == null)
                {
                    try
                    {
                        assembly = Assembly.Load(assemblyName);
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                }
            }
            else
            {
                assembly = Application.Current == null ? Assembly.GetEntryAssembly() : Application.Current.GetType().Assembly;
                name = "/" + assembly.GetName().Name + ";component" + name;
            }

            return assembly.GetManifestResourceStream(name);
        }

        /// <summary>The named object: in the name scope of the root, else in the root's tree; or null.</summary>
        public static object FindName(FrameworkElement root, string name)
        {
            return NameInScope(root, name) ?? FindInTree(root, name);
        }

        /// <summary>
        /// The object of that x:Name in the name scope that the given object (an element, a
        /// storyboard, an animation, a transform ...) was built in by XAML; null when none.
        /// </summary>
        public static object NameInScope(object member, string name)
        {
            Dictionary<string, object> names;
            object scope, found;
            if (!nameTables.TryGetValue(member, out names) && scopes.TryGetValue(member, out scope))
            {
                nameTables.TryGetValue(scope, out names);
            }

            return names != null && names.TryGetValue(name, out found) ? found : null;
        }

        /// <summary>The element's direct children in the tree: the elements of its content property (a list's item elements).</summary>
        public static IEnumerable<FrameworkElement> ChildrenOf(FrameworkElement element)
        {
            if (element is ItemsControl)
            {
                return ((ItemsControl)element).Containers.ToList();
            }

            string name = ContentPropertyOf(element.GetType());
            PropertyInfo p = name == null ? null : FindProperty(element.GetType(), name);
            object content = p == null ? null : p.GetValue(element);
            if (content is FrameworkElement)
            {
                return new[] { (FrameworkElement)content };
            }

            return content is IEnumerable && !(content is string) ? ((IEnumerable)content).OfType<FrameworkElement>().ToList() : new List<FrameworkElement>();
        }

        /// <summary>Re-evaluates the bindings of the element and its subtree.</summary>
        public static void RefreshBindings(FrameworkElement element)
        {
            List<Binding> list;
            if (bindings.TryGetValue(element, out list))
            {
                foreach (Binding binding in list)
                {
                    binding.Update();
                }
            }

            foreach (FrameworkElement child in ChildrenOf(element))
            {
                RefreshBindings(child);
            }
        }

        private static object FindInTree(FrameworkElement element, string name)
        {
            if (element.Name == name)
            {
                return element;
            }

            foreach (FrameworkElement child in ChildrenOf(element))
            {
                object found = FindInTree(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The type of an element name in a XAML namespace, or null.</summary>
        private static Type ResolveType(string ns, string name)
        {
            string[] namespaces = ns == string.Empty || ns == PresentationNs ? DefaultNamespaces
                : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : new string[0];
            foreach (string n in namespaces)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(n + "." + name);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }

            return null;
        }

        private static string ContentPropertyOf(Type type)
        {
            ContentPropertyAttribute a = (ContentPropertyAttribute)Attribute.GetCustomAttribute(type, typeof(ContentPropertyAttribute), true);
            return a == null ? null : a.Name;
        }

        /// <summary>The public instance property, the most derived one when a base has one of the same name.</summary>
        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>Sets a property (or dependency property) by name; false when the object has none.</summary>
        private static bool SetMember(object obj, string name, object value)
        {
            PropertyInfo p = FindProperty(obj.GetType(), name);
            if (p == null)
            {
                return SetDependencyProperty(obj, obj.GetType(), name, value);
            }

            if (p.GetSetMethod() != null)
            {
                p.SetValue(obj, ConvertTo(value, p.PropertyType));
            }

            return true;
        }

        /// <summary>Sets the owner's "NameProperty" on the object; false when there is none.</summary>
        private static bool SetDependencyProperty(object obj, Type owner, string name, object value)
        {
            FieldInfo f = owner.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            DependencyProperty dp = f == null ? null : f.GetValue(null) as DependencyProperty;
            if (dp == null || !(obj is DependencyObject))
            {
                return false;
            }

            ((DependencyObject)obj).SetValue(dp, ConvertTo(value, dp.PropertyType));
            return true;
        }

        /// <summary>Sets an attached property through the owner's static SetName, else its NameProperty.</summary>
        private static void SetAttached(object obj, Type owner, string name, object value)
        {
            MethodInfo set = owner.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(
                m => m.Name == "Set" + name && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(obj));
            if (set != null)
            {
                set.Invoke(null, new[] { obj, ConvertTo(value, set.GetParameters()[1].ParameterType) });
            }
            else
            {
                SetDependencyProperty(obj, owner, name, value);
            }
        }

        /// <summary>Adds a built object to a list, or to a dictionary under its x:Key (else x:Name).</summary>
        private static void Add(object collection, XElement child, object value, string what)
        {
            if (collection is IDictionary)
            {
                ((IDictionary)collection)[(string)child.Attribute(XName.Get("Key", XamlNs)) ?? (string)child.Attribute(XName.Get("Name", XamlNs))] = value;
            }
            else if (collection is IList)
            {
                ((IList)collection).Add(value);
            }
            else
            {
                throw new InvalidOperationException("XAML: " + what + " cannot hold " + (child == null ? "text" : "<" + child.Name.LocalName + ">"));
            }
        }

        /// <summary>A value for a property of the given type: text is parsed, other values converted.</summary>
        private static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            if (type == typeof(string))
            {
                return value.ToString();
            }

            Type t = Nullable.GetUnderlyingType(type) ?? type;
            string s = value as string;
            if (s == null)
            {
                return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            }

            s = s.Trim();
            if (t.IsEnum)
            {
                return Enum.Parse(t, s, true);
            }

            if (t == typeof(double) && s == "Auto")
            {
                return double.NaN;
            }

            if (t.IsPrimitive)
            {
                return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            }

            double[] n = t == typeof(Thickness) || t == typeof(Point)
                ? s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray() : null;
            if (t == typeof(Thickness))
            {
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }

            if (t == typeof(Point))
            {
                return new Point(n[0], n[1]);
            }

            if (t == typeof(Color))
            {
                return ParseColor(s);
            }

            if (typeof(Brush).IsAssignableFrom(t) && t.IsAssignableFrom(typeof(SolidColorBrush)))
            {
                return new SolidColorBrush(ParseColor(s));
            }

            if (typeof(ImageSource).IsAssignableFrom(t) && t.IsAssignableFrom(typeof(BitmapImage)))
            {
                return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            }

            if (t == typeof(Uri))
            {
                return new Uri(s, UriKind.RelativeOrAbsolute);
            }

            if (t == typeof(TimeSpan))
            {
                return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
            }

            if (t == typeof(Type))
            {
                return ResolveType(PresentationNs, s);
            }

            // Named values (Duration.Automatic ...), types built from a time (Duration, KeyTime) or a text (PropertyPath ...).
            PropertyInfo named = t.GetProperty(s, BindingFlags.Public | BindingFlags.Static);
            if (named != null && named.PropertyType == t)
            {
                return named.GetValue(null);
            }

            if (t.GetConstructor(new[] { typeof(TimeSpan) }) != null)
            {
                return Activator.CreateInstance(t, TimeSpan.Parse(s, CultureInfo.InvariantCulture));
            }

            MethodInfo implicitFromTime = t.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(
                m => m.Name == "op_Implicit" && m.ReturnType == t && m.GetParameters()[0].ParameterType == typeof(TimeSpan));
            if (implicitFromTime != null)
            {
                return implicitFromTime.Invoke(null, new object[] { TimeSpan.Parse(s, CultureInfo.InvariantCulture) });
            }

            if (t.GetConstructor(new[] { typeof(string) }) != null)
            {
                return Activator.CreateInstance(t, s);
            }

            throw new InvalidOperationException("XAML: cannot make a " + t.Name + " of \"" + s + "\"");
        }

        /// <summary>A colour from "#AARRGGBB", "#RRGGBB" or a name of Colors.</summary>
        private static Color ParseColor(string s)
        {
            if (s.StartsWith("#"))
            {
                uint v = Convert.ToUInt32(s.Substring(1), 16) | (s.Length == 7 ? 0xFF000000 : 0);
                return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            }

            PropertyInfo named = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (named == null)
            {
                throw new InvalidOperationException("XAML: unknown colour \"" + s + "\"");
            }

            return (Color)named.GetValue(null);
        }

        /// <summary>The path of "{Binding Path}" or "{Binding Path=Path, ...}" ("" for the DataContext itself).</summary>
        private static string BindingPath(string markup)
        {
            foreach (string part in markup.Substring(8, markup.Length - 9).Split(','))
            {
                string p = part.Trim();
                if (p.StartsWith("Path="))
                {
                    return p.Substring(5).Trim();
                }

                if (!p.Contains("="))
                {
                    return p;
                }
            }

            return string.Empty;
        }

        /// <summary>A one-way binding of a target's property to a path of an element's DataContext.</summary>
        private class Binding
        {
            private INotifyPropertyChanged source;

            public object Target { get; set; }
            public string Property { get; set; }
            public string Path { get; set; }
            public FrameworkElement Context { get; set; }

            /// <summary>Follows the current DataContext and copies the path's value to the target (when the path resolves).</summary>
            public void Update()
            {
                object data = this.Context.DataContext;
                if (!object.ReferenceEquals(data, this.source))
                {
                    if (this.source != null)
                    {
                        this.source.PropertyChanged -= this.SourceChanged;
                    }

                    this.source = data as INotifyPropertyChanged;
                    if (this.source != null)
                    {
                        this.source.PropertyChanged += this.SourceChanged;
                    }
                }

                object value = data;
                foreach (string part in this.Path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    PropertyInfo p = value == null ? null : value.GetType().GetProperty(part);
                    if (p == null)
                    {
                        return;
                    }

                    value = p.GetValue(value);
                }

                if (data != null)
                {
                    SetMember(this.Target, this.Property, value);
                }
            }

            private void SourceChanged(object sender, PropertyChangedEventArgs e)
            {
                if (string.IsNullOrEmpty(e.PropertyName) || this.Path.Split('.')[0] == e.PropertyName)
                {
                    this.Update();
                }
            }
        }

        /// <summary>Builds the objects of one component's XAML (or of one template copy).</summary>
        private class Builder
        {
            private readonly object component;
            private readonly List<FrameworkElement> ancestors;
            private readonly string source;
            private readonly Dictionary<string, object> names = new Dictionary<string, object>();
            private object scope;

            /// <summary>Events go to the component's methods; a null scope is the first built object.</summary>
            public Builder(object component, object scope, List<FrameworkElement> ancestors, string source)
            {
                this.component = component;
                this.ancestors = ancestors;
                this.source = source;
                this.scope = scope;
                if (scope != null)
                {
                    nameTables.AddOrUpdate(scope, this.names);
                }
            }

            /// <summary>A new object for the element; context is the nearest element being built (for bindings).</summary>
            public object Create(XElement e, FrameworkElement context)
            {
                Type type = ResolveType(e.Name.NamespaceName, e.Name.LocalName);
                if (type == null)
                {
                    throw new InvalidOperationException("XAML: unknown element <" + e.Name.LocalName + "> of \"" + e.Name.NamespaceName + "\" in " + this.source);
                }

                if (type == typeof(DataTemplate))
                {
                    XElement content = e.Elements().First();
                    Builder outer = this;
                    List<FrameworkElement> ancestors = this.ancestors.ToList();
                    return new DataTemplate { Build = () => (DependencyObject)new Builder(outer.component, null, ancestors.ToList(), outer.source).Create(content, null) };
                }

                if (!e.HasElements && e.Value.Trim().Length > 0 && ContentPropertyOf(type) == null)
                {
                    return ConvertTo(e.Value, type);
                }

                object obj = Activator.CreateInstance(type, true);
                if (this.scope == null)
                {
                    this.scope = obj;
                    nameTables.AddOrUpdate(obj, this.names);
                }

                this.Fill(obj, e, context);
                return obj;
            }

            /// <summary>Applies the element's attributes and children to the object.</summary>
            public void Fill(object obj, XElement e, FrameworkElement context)
            {
                scopes.AddOrUpdate(obj, this.scope);
                FrameworkElement fe = obj as FrameworkElement;
                context = fe ?? context;
                if (fe != null)
                {
                    this.ancestors.Add(fe);
                }

                foreach (XAttribute a in e.Attributes())
                {
                    this.SetAttribute(obj, a, context);
                }

                foreach (XNode node in e.Nodes())
                {
                    XElement child = node as XElement;
                    if (child != null && child.Name.LocalName.Contains('.'))
                    {
                        this.SetPropertyElement(obj, child, context);
                    }
                    else if (child != null)
                    {
                        this.AddContent(obj, child, this.Create(child, context));
                    }
                    else if (node is XText && ((XText)node).Value.Trim().Length > 0)
                    {
                        this.AddContent(obj, null, Regex.Replace(((XText)node).Value.Trim(), @"\s+", " "));
                    }
                }

                if (fe != null)
                {
                    this.ancestors.RemoveAt(this.ancestors.Count - 1);
                }
            }

            private void SetAttribute(object obj, XAttribute a, FrameworkElement context)
            {
                string ns = a.Name.NamespaceName, local = a.Name.LocalName, text = a.Value;
                if (a.IsNamespaceDeclaration || (ns == XamlNs && local != "Name") || (ns != string.Empty && ns != XamlNs && ns != PresentationNs && !ns.StartsWith("clr-namespace:")))
                {
                    return;
                }

                if (ns == XamlNs)
                {
                    this.names[text] = obj;
                    if (obj is FrameworkElement)
                    {
                        ((FrameworkElement)obj).Name = text;
                    }

                    return;
                }

                if (text.StartsWith("{Binding"))
                {
                    if (context != null)
                    {
                        Binding binding = new Binding { Target = obj, Property = local, Path = BindingPath(text), Context = context };
                        bindings.GetOrCreateValue(context).Add(binding);
                        binding.Update();
                    }

                    return;
                }

                object value = text;
                if (text.StartsWith("{StaticResource "))
                {
                    value = this.FindResource(text.Substring(16, text.Length - 17).Trim());
                    if (value == null)
                    {
                        return;
                    }
                }
                else if (text == "{x:Null}")
                {
                    value = null;
                }
                else if (text.StartsWith("{}"))
                {
                    value = text.Substring(2);
                }
                else if (text.StartsWith("{"))
                {
                    return;
                }

                int dot = local.IndexOf('.');
                if (dot > 0)
                {
                    Type owner = ResolveType(ns, local.Substring(0, dot));
                    if (owner != null)
                    {
                        SetAttached(obj, owner, local.Substring(dot + 1), value);
                    }
                }
                else if (!SetMember(obj, local, value))
                {
                    EventInfo ev = obj.GetType().GetEvent(local);
                    if (ev != null)
                    {
                        MethodInfo handler = this.FindMethod(text);
                        if (handler == null)
                        {
                            throw new InvalidOperationException("XAML: " + this.component.GetType().Name + " has no method " + text + " for " + local + " in " + this.source);
                        }

                        ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, this.component, handler));
                    }
                    else if (this.FindMethod(text) != null)
                    {
                        throw new InvalidOperationException("XAML: " + obj.GetType().Name + " has no event " + local + " for " + text + " in " + this.source);
                    }
                }
            }

            /// <summary>"&lt;Owner.Property&gt;": each child sets the property, or is added to the collection it holds.</summary>
            private void SetPropertyElement(object obj, XElement element, FrameworkElement context)
            {
                string local = element.Name.LocalName;
                string name = local.Substring(local.IndexOf('.') + 1);
                PropertyInfo p = FindProperty(obj.GetType(), name);
                foreach (XElement child in element.Elements())
                {
                    object value = this.Create(child, context);
                    if (p == null)
                    {
                        Type owner = ResolveType(element.Name.NamespaceName, local.Substring(0, local.IndexOf('.')));
                        if (owner != null)
                        {
                            SetAttached(obj, owner, name, value);
                        }
                    }
                    else if (p.GetSetMethod() != null && p.PropertyType.IsInstanceOfType(value))
                    {
                        p.SetValue(obj, value);
                    }
                    else
                    {
                        Add(p.GetValue(obj), child, value, local);
                    }
                }
            }

            /// <summary>A child element or text: sets the content property, or is added to the collection it holds.</summary>
            private void AddContent(object obj, XElement child, object value)
            {
                string name = ContentPropertyOf(obj.GetType());
                PropertyInfo p = name == null ? null : FindProperty(obj.GetType(), name);
                if (p == null)
                {
                    Add(obj, child, value, obj.GetType().Name);
                }
                else if (p.GetSetMethod() != null && (p.PropertyType.IsInstanceOfType(value) || value is string))
                {
                    p.SetValue(obj, ConvertTo(value, p.PropertyType));
                }
                else
                {
                    Add(p.GetValue(obj), child, value, obj.GetType().Name + "." + name);
                }
            }

            /// <summary>A resource of the elements being built (innermost first), else of the application; null when none.</summary>
            private object FindResource(string key)
            {
                for (int i = this.ancestors.Count - 1; i >= 0; i--)
                {
                    object value = this.ancestors[i].Resources == null ? null : this.ancestors[i].Resources[key];
                    if (value != null)
                    {
                        return value;
                    }
                }

                return Application.Current == null ? null : Application.Current.Resources[key];
            }

            /// <summary>The component's method of that name (any visibility, also of its base classes), or null.</summary>
            private MethodInfo FindMethod(string name)
            {
                for (Type t = this.component.GetType(); t != null; t = t.BaseType)
                {
                    MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name);
                    if (m != null)
                    {
                        return m;
                    }
                }

                return null;
            }
        }
    }
}
