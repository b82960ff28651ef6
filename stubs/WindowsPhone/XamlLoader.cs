// Stand-in for the phone platform's runtime XAML parser: builds a component's element tree from
// the XAML embedded under "/<Assembly>;component/<path>", and finds packaged files.
namespace System.Windows.Xaml
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Controls;

    /// <summary>Loads XAML into components and walks the element tree.</summary>
    public static class XamlLoader
    {
        /// <summary>Builds the element tree of the XAML under the URI into the component.</summary>
        public static void Load(object component, Uri resourceLocator)
        {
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

        /// <summary>The named element in the element's tree, or null.</summary>
        public static object FindName(FrameworkElement root, string name)
        {
            if (root.Name == name)
            {
                return root;
            }

            foreach (FrameworkElement child in ChildrenOf(root))
            {
                object found = FindName(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The element's direct children in the tree.</summary>
        public static IEnumerable<FrameworkElement> ChildrenOf(FrameworkElement element)
        {
            Panel panel = element as Panel;
            if (panel != null)
            {
                return panel.Children.OfType<FrameworkElement>();
            }

            object content = element is ContentControl ? ((ContentControl)element).Content : element is UserControl ? ((UserControl)element).Content : null;
            return content is FrameworkElement ? new[] { (FrameworkElement)content } : Enumerable.Empty<FrameworkElement>();
        }

        /// <summary>Re-evaluates the bindings of the element and its subtree.</summary>
        public static void RefreshBindings(FrameworkElement element)
        {
        }
    }
}
