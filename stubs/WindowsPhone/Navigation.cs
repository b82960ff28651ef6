// Stand-in for the phone's page navigation (System.Windows.Navigation; the frame and pages of
// Microsoft.Phone.Controls): the frame maps a URI with its UriMapper, finds the page class through
// the x:Class of the XAML packaged under the URI's path, shows a new instance, keeps a back stack
// and tells the pages (OnNavigatedFrom/OnNavigatedTo) and the frame's Navigated handlers, then
// raises the shown page's Loaded.
namespace System.Windows.Navigation
{
    using System.Collections.Generic;
    using Microsoft.Phone.Controls;

    /// <summary>How a navigation came about.</summary>
    public enum NavigationMode
    {
        New,
        Back
    }

    /// <summary>A finished navigation.</summary>
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            this.Content = content;
            this.Uri = uri;
            this.NavigationMode = mode;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    /// <summary>Maps the URIs the frame is asked for to page URIs.</summary>
    public abstract class UriMapperBase
    {
        public abstract Uri MapUri(Uri uri);
    }

    /// <summary>The query of the URI a page was shown for.</summary>
    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            this.QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    /// <summary>A page's way to its frame.</summary>
    public sealed class NavigationService
    {
        private readonly PhoneApplicationFrame frame;

        internal NavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack
        {
            get { return this.frame.CanGoBack; }
        }

        public bool Navigate(Uri source)
        {
            return this.frame.Navigate(source);
        }

        public void GoBack()
        {
            this.frame.GoBack();
        }

        public void RemoveBackEntry()
        {
            this.frame.RemoveBackEntry();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Navigation;
    using System.Xml.Linq;

    /// <summary>The orientations a page supports.</summary>
    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3
    }

    public partial class PhoneApplicationFrame
    {
        private readonly Stack<KeyValuePair<Uri, PhoneApplicationPage>> backStack = new Stack<KeyValuePair<Uri, PhoneApplicationPage>>();

        public event EventHandler<NavigationEventArgs> Navigated;

        public UriMapperBase UriMapper { get; set; }

        private Uri currentSource;

        public bool CanGoBack
        {
            get { return this.backStack.Count > 0; }
        }

        /// <summary>
        /// Shows a new instance of the page of the (mapped) URI; the page shown goes on the back
        /// stack. Throws when there is no such page.
        /// </summary>
        public bool Navigate(Uri source)
        {
            Uri uri = this.UriMapper == null ? source : this.UriMapper.MapUri(source);
            PhoneApplicationPage page = CreatePage(uri);
            PhoneApplicationPage previous = this.Content as PhoneApplicationPage;
            if (previous != null)
            {
                this.backStack.Push(new KeyValuePair<Uri, PhoneApplicationPage>(this.currentSource, previous));
            }

            this.Show(previous, uri, page, NavigationMode.New);
            return true;
        }

        /// <summary>Shows the page on top of the back stack again.</summary>
        public void GoBack()
        {
            KeyValuePair<Uri, PhoneApplicationPage> entry = this.backStack.Pop();
            this.Show(this.Content as PhoneApplicationPage, entry.Key, entry.Value, NavigationMode.Back);
        }

        public void RemoveBackEntry()
        {
            this.backStack.Pop();
        }

        private void Show(PhoneApplicationPage previous, Uri uri, PhoneApplicationPage page, NavigationMode mode)
        {
            NavigationEventArgs e = new NavigationEventArgs(page, uri, mode);
            if (previous != null)
            {
                previous.OnNavigatedFrom(e);
            }

            this.currentSource = uri;
            this.Content = page;
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext(QueryOf(uri));
            if (this.Navigated != null)
            {
                this.Navigated(this, e);
            }

            page.OnNavigatedTo(e);
            page.RaiseLoaded();
        }

        /// <summary>The page class named by x:Class of the XAML packaged under the URI's path.</summary>
        private static PhoneApplicationPage CreatePage(Uri uri)
        {
            string path = uri.OriginalString.Split('?')[0];
            Stream xaml = System.Windows.Xaml.XamlLoader.OpenResource(path);
            if (xaml == null)
            {
                throw new InvalidOperationException("No page at " + path);
            }

            string className;
            using (xaml)
            {
                className = (string)XDocument.Load(xaml).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
            }

            Type type = Application.Current.GetType().Assembly.GetType(className, true);
            return (PhoneApplicationPage)Activator.CreateInstance(type);
        }

        private static IDictionary<string, string> QueryOf(Uri uri)
        {
            int start = uri.OriginalString.IndexOf('?');
            return start < 0 ? new Dictionary<string, string>() : uri.OriginalString.Substring(start + 1).Split('&')
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty);
        }
    }

    public partial class PhoneApplicationPage
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }
    }
}

namespace Microsoft.Phone.Controls
{
    using System;
    using System.ComponentModel;
    using Microsoft.Phone.Shell;

    /// <summary>The orientation a page was turned to.</summary>
    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            this.Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    public partial class PhoneApplicationFrame
    {
        /// <summary>
        /// Host: the hardware back key. The page shown may cancel it, else the frame goes back;
        /// false when there is no page to go back to (the key leaves the application).
        /// </summary>
        public bool PressBackKey()
        {
            PhoneApplicationPage page = this.Content as PhoneApplicationPage;
            CancelEventArgs e = new CancelEventArgs();
            if (page != null)
            {
                page.RaiseBackKeyPress(e);
            }

            if (e.Cancel)
            {
                return true;
            }

            if (!this.CanGoBack)
            {
                return false;
            }

            this.GoBack();
            return true;
        }

        /// <summary>Host: the phone is turned; the page shown follows when it supports the orientation.</summary>
        public void ChangeOrientation(PageOrientation orientation)
        {
            PhoneApplicationPage page = this.Content as PhoneApplicationPage;
            if (page != null && page.Orientation != orientation && ((int)page.SupportedOrientations & (int)orientation) != 0)
            {
                page.Orientation = orientation;
                page.OnOrientationChanged(new OrientationChangedEventArgs(orientation));
            }
        }
    }

    public partial class PhoneApplicationPage
    {
        public event EventHandler<CancelEventArgs> BackKeyPress;

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        public PageOrientation Orientation { get; set; }

        public SupportedPageOrientation SupportedOrientations { get; set; }

        public ApplicationBar ApplicationBar { get; set; }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void RaiseBackKeyPress(CancelEventArgs e)
        {
            if (this.BackKeyPress != null)
            {
                this.BackKeyPress(this, e);
            }

            this.OnBackKeyPress(e);
        }

        protected internal virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            if (this.OrientationChanged != null)
            {
                this.OrientationChanged(this, e);
            }
        }
    }
}
