// Stands in for the phone and its OS: starts the replacement server (stubs/PlacesServer) and the
// app as the OS does (App from App.xaml on the phone store kept from earlier runs under
// $XDG_DATA_HOME, its launching event, the start page of WMAppManifest.xml), runs the UI thread,
// delivers what the user does (taps, typing, keys, the back key, GPS fixes, compass and tilt
// readings, the network and location switches, a shared place file, a pinned tile, a run of the
// background agent) and prints the screen and what the app asked of the phone.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Device.Location;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Xaml;
    using System.Xml.Linq;
    using HERE.Analytics;
    using Microsoft.Devices;
    using Microsoft.Devices.Sensors;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Maps.Controls;
    using Microsoft.Phone.Net.NetworkInformation;
    using Microsoft.Phone.Scheduler;
    using Microsoft.Phone.Shell;
    using Microsoft.Phone.Tasks;
    using Nokia.CityLens;
    using Windows.Phone.Storage.SharedAccess;
    using AppSettings = CityLensLiveTilesAgent.AppSettings;

    /// <summary>The phone: hosts the app and plays the user's part, one command at a time.</summary>
    public class Phone
    {
        private const string ManifestUri = "/CityLens;component/WMAppManifest.xml";

        /// <summary>The settings that name a server, with their path on the replacement server.</summary>
        private static readonly string[][] ServerSettings =
        {
            new[] { "Places_baseUrlForExplore", "places/v1/discover/explore?" },
            new[] { "Places_baseUrlForSearch", "places/v1/discover/search?" },
            new[] { "Places_baseUrlForSearchChina", "places/v1/discover/search?" },
            new[] { "ReverseGeo_ServiceUrl", "revgeocode?" },
            new[] { "Occlusion_jv_base_url_index", "buildings/index{0}" },
            new[] { "Occlusion_jv_base_url_package_new", "buildings/package{0}" }
        };

        /// <summary>The replacement servers started, by data file: one each per process.</summary>
        private static readonly Dictionary<string, string> Servers = new Dictionary<string, string>();

        private int boxesPrinted;
        private double heading;
        private Uri pageUri;

        /// <summary>
        /// Starts the replacement server with the data file (null: its sample) unless it runs,
        /// points the app's server settings at the server, creates the app, raises its launching
        /// event, shows the manifest's start page and runs the UI thread for a second.
        /// </summary>
        public Phone(string dataFile)
        {
            dataFile = Path.GetFullPath(dataFile ?? Path.Combine(AppContext.BaseDirectory, "sample.json"));
            lock (Servers)
            {
                this.Server = Servers.TryGetValue(dataFile, out string url) ? url : Servers[dataFile] = new PlacesServer(dataFile).Start(0);
            }

            foreach (string[] setting in ServerSettings)
            {
                AppSettings.SaveSetting(setting[0], this.Server + setting[1]);
            }

            this.App = new App();
            this.Frame.Navigated += (sender, e) => this.pageUri = e.Uri;
            PhoneApplicationService.Current.RaiseLaunching();
            using (Stream manifest = XamlLoader.OpenResource(ManifestUri))
            {
                XElement start = XDocument.Load(manifest).Descendants().First(e => e.Name.LocalName == "DefaultTask");
                this.Frame.Navigate(new Uri("/" + start.Attribute("NavigationPage").Value, UriKind.Relative));
            }

            this.Run(1);
        }

        /// <summary>The replacement server's base URL ("http://127.0.0.1:port/").</summary>
        public string Server { get; private set; }

        public App App { get; private set; }

        public PhoneApplicationFrame Frame
        {
            get { return (PhoneApplicationFrame)this.App.RootVisual; }
        }

        /// <summary>Whether the app has closed (quit, or the back key on its first page).</summary>
        public bool Closed { get; private set; }

        /// <summary>Runs the UI thread (queued work, timers, animations) for the given seconds.</summary>
        public void Run(double seconds)
        {
            Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// Carries out one command (tap, hold, type, key, back, gps, compass, tilt, network,
        /// location, orientation, answer, open, tile, agent, wait, requests, quit), runs the UI
        /// thread briefly and answers what the command printed followed by the screen.
        /// </summary>
        public string Do(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : string.Empty;
            double[] n = arg.Split(' ').Select(w => double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
            string said = string.Empty;
            try
            {
                switch (words[0])
                {
                    case "tap":
                        object target = this.Find(arg);
                        if (target is ApplicationBarMenuItem)
                        {
                            ((ApplicationBarMenuItem)target).RaiseClick();
                        }
                        else
                        {
                            ((UIElement)target).RaiseTap(new Point());
                        }

                        break;
                    case "hold":
                        ((UIElement)this.Find(arg)).RaiseHold(new Point());
                        break;
                    case "type":
                        string[] box = arg.Split(new[] { ' ' }, 2);
                        TextBox textBox = (TextBox)this.Find(box[0]);
                        textBox.Focus();
                        textBox.Text = box.Length > 1 ? box[1] : string.Empty;
                        break;
                    case "key":
                        UIElement focused = (UIElement)FocusManager.GetFocusedElement();
                        Key key = double.IsNaN(n[0]) ? (Key)Enum.Parse(typeof(Key), arg) : Key.Unknown;
                        focused.RaiseKeyDown(key, double.IsNaN(n[0]) ? 0 : (int)n[0]);
                        focused.RaiseKeyUp(key, double.IsNaN(n[0]) ? 0 : (int)n[0]);
                        break;
                    case "back":
                        if (!this.Frame.PressBackKey())
                        {
                            this.Quit();
                        }

                        break;
                    case "gps":
                        GeoCoordinateWatcher.ReportPosition(n[0], n[1], n.Length > 2 ? n[2] : 10);
                        break;
                    case "compass":
                        this.heading = n[0];
                        Compass.Report(n[0], n.Length > 1 ? n[1] : 5);
                        break;
                    case "tilt":
                        Motion.Report((float)n[0], (float)n[1], (float)this.heading);
                        break;
                    case "network":
                        DeviceNetworkInformation.Switch(arg == "on");
                        break;
                    case "location":
                        GeoCoordinateWatcher.SwitchService(arg == "on");
                        break;
                    case "orientation":
                        this.Frame.ChangeOrientation((PageOrientation)Enum.Parse(typeof(PageOrientation), arg));
                        break;
                    case "answer":
                        MessageBox.Answers.Enqueue((int)n[0]);
                        break;
                    case "open":
                        this.Frame.Navigate(new Uri("/FileTypeAssociation?fileToken=" + SharedStorageAccessManager.AddFile(Path.GetFullPath(arg)), UriKind.Relative));
                        break;
                    case "tile":
                        this.Frame.Navigate(arg.Length > 0 ? new Uri(arg, UriKind.Relative) : ShellTile.ActiveTiles.Last().NavigationUri);
                        break;
                    case "agent":
                        using (Stream manifest = XamlLoader.OpenResource(ManifestUri))
                        {
                            said = "agent " + (ScheduledTaskAgent.RunOnce(manifest) ? "completed" : "did not complete") + Environment.NewLine;
                        }

                        break;
                    case "wait":
                        this.Run(n[0]);
                        break;
                    case "requests":
                        said = this.Requests();
                        break;
                    case "quit":
                        this.Quit();
                        break;
                    default:
                        said = "unknown command: " + words[0] + Environment.NewLine;
                        break;
                }

                this.Run(0.3);
            }
            catch (Exception e)
            {
                said += "error: " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message + Environment.NewLine;
            }

            return said + this.Screen();
        }

        /// <summary>
        /// What the screen shows: the page, then each visible element that shows something (texts
        /// in quotes, buttons and items in brackets, boxes in braces, named images in angle
        /// brackets, list items after a dash, their x:Name first, a position after @), indented
        /// under the element that holds it; the application bar; the message boxes asked since the
        /// last screen.
        /// </summary>
        public string Screen()
        {
            StringBuilder text = new StringBuilder();
            PhoneApplicationPage page = this.Frame.Content as PhoneApplicationPage;
            text.AppendLine("== " + (page == null ? "no page" : page.GetType().Name + " " + this.pageUri + " " + page.Orientation));
            foreach (Tuple<object, int, string> shown in this.Shown().Where(s => s.Item3 != null))
            {
                text.AppendLine(new string(' ', 2 * shown.Item2) + shown.Item3);
            }

            lock (MessageBox.Shown)
            {
                for (; this.boxesPrinted < MessageBox.Shown.Count; this.boxesPrinted++)
                {
                    text.AppendLine("message box " + MessageBox.Shown[this.boxesPrinted]);
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// What the app asked of the phone so far: launched URIs, e-mails, messages, vibrations,
        /// pinned tiles with the texts drawn on them, analytics events, feedback pages.
        /// </summary>
        public string Requests()
        {
            StringBuilder text = new StringBuilder();
            Windows.System.Launcher.Launched.ForEach(u => text.AppendLine("launched " + u));
            EmailComposeTask.Shown.ForEach(m => text.AppendLine("e-mail to " + m.To + ": " + m.Subject + " | " + m.Body));
            SmsComposeTask.Shown.ForEach(m => text.AppendLine("text message: " + m.Body));
            ShareStatusTask.Shown.ForEach(m => text.AppendLine("status: " + m.Status));
            VibrateController.Default.Vibrations.ForEach(v => text.AppendLine("vibration " + v.TotalMilliseconds + " ms"));
            Func<Uri, string> drawn = u => u != null && u.OriginalString.StartsWith("isostore:") ? string.Join(" / ", WriteableBitmap.TextsOf(u)) : string.Empty;
            foreach (ShellTile tile in ShellTile.ActiveTiles.Where(t => t.Data.Title != null || t.Data.Count != null))
            {
                StandardTileData d = tile.Data;
                text.AppendLine("tile " + tile.NavigationUri + " \"" + d.Title + "\" count " + d.Count + ", front: " + drawn(d.BackgroundImage) + ", back \"" + d.BackTitle + "\": " + drawn(d.BackBackgroundImage));
            }

            Client.Events.ForEach(e => text.AppendLine("analytics " + e.Type + " " + e.EventId + " " + e.CurrentScreen + " " + string.Join(", ", (e.Parameters ?? new Dictionary<string, object>()).Select(p => p.Key + "=" + p.Value))));
            Client.Feedbacks.ForEach(f => text.AppendLine("feedback page " + string.Join(", ", f.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(f)))));
            return text.ToString();
        }

        /// <summary>The shown element (or application bar item) of that x:Name, else the first that reads that text.</summary>
        public object Find(string nameOrText)
        {
            List<object> shown = this.Shown().Select(s => s.Item1).ToList();
            return shown.FirstOrDefault(o => o is FrameworkElement && ((FrameworkElement)o).Name == nameOrText)
                ?? shown.FirstOrDefault(o => string.Equals(TextOf(o), nameOrText, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("nothing shown is named or reads \"" + nameOrText + "\"");
        }

        /// <summary>The text an element or item shows, or null.</summary>
        private static string TextOf(object o)
        {
            switch (o)
            {
                case TextBlock t: return t.Text;
                case TextBox t: return t.Text;
                case ApplicationBarMenuItem m: return m.Text;
                case MenuItem m: return m.Header as string;
                case ToggleSwitch s: return s.Header as string;
                case ContentControl c: return c.Content as string;
                default: return null;
            }
        }

        /// <summary>The line that shows the element, or null when it shows nothing of its own.</summary>
        private static string Line(object o)
        {
            FrameworkElement e = o as FrameworkElement;
            string name = e == null || string.IsNullOrEmpty(e.Name) ? string.Empty : e.Name + " ";
            CompositeTransform c = e == null ? null : e.RenderTransform as CompositeTransform;
            double x = e == null ? 0 : Canvas.GetLeft(e) + (c == null ? 0 : c.TranslateX);
            double y = e == null ? 0 : Canvas.GetTop(e) + (c == null ? 0 : c.TranslateY);
            string at = x == 0 && y == 0 ? string.Empty : string.Format(CultureInfo.InvariantCulture, " @{0:0},{1:0}", x, y);
            ListPicker picker = e == null ? null : e.Parent as ListPicker;
            switch (o)
            {
                case TextBlock b: return string.IsNullOrEmpty(b.Text) ? null : "\"" + b.Text + "\"" + at;
                case TextBox b: return name + "{" + b.Text + "}" + at;
                case ToggleSwitch s: return name + "[" + s.Header + "] " + (s.IsChecked == true ? "on" : "off");
                case CheckBox b: return name + "[" + TextOf(b) + "] " + (b.IsChecked == true ? "on" : "off");
                case ButtonBase _:
                case MenuItem _:
                case ListPickerItem _: return (TextOf(o) == null ? "[" + e.Name + "]" : name + "[" + TextOf(o) + "]") + (picker != null && picker.SelectedItem == o ? " selected" : string.Empty) + at;
                case ListBoxItem _: return "-" + (TextOf(o) == null ? string.Empty : " " + TextOf(o));
                case ApplicationBarMenuItem m: return (m is ApplicationBarIconButton ? "app bar [" : "app bar menu [") + m.Text + "]";
                case ProgressBar _: return name + "(busy)";
                case Image _: return string.IsNullOrEmpty(e.Name) ? null : "<" + e.Name + ">" + at;
                case Map m: return name + "map centre " + m.Center + " zoom " + m.ZoomLevel.ToString("0.#", CultureInfo.InvariantCulture) + " heading " + m.Heading.ToString("0", CultureInfo.InvariantCulture);
                default: return at.Length == 0 ? null : name + o.GetType().Name + at;
            }
        }

        /// <summary>The visible elements of the page and the items of its application bar, each with its depth and line.</summary>
        private List<Tuple<object, int, string>> Shown()
        {
            List<Tuple<object, int, string>> shown = new List<Tuple<object, int, string>>();
            PhoneApplicationPage page = this.Frame.Content as PhoneApplicationPage;
            if (page != null)
            {
                Walk(page, 0, shown);
                if (page.ApplicationBar != null && page.ApplicationBar.IsVisible)
                {
                    foreach (object item in page.ApplicationBar.Buttons.Cast<object>().Concat(page.ApplicationBar.MenuItems.Cast<object>()))
                    {
                        shown.Add(Tuple.Create(item, 0, Line(item)));
                    }
                }
            }

            return shown;
        }

        /// <summary>
        /// Adds the element and its visible children (with a map's markers and an open context
        /// menu); an element turned edge-on by its plane projection is not visible.
        /// </summary>
        private static void Walk(FrameworkElement e, int depth, List<Tuple<object, int, string>> shown)
        {
            PlaneProjection turned = e.Projection as PlaneProjection;
            if (e.Visibility != Visibility.Visible || e.Opacity == 0 || (e is Popup && !((Popup)e).IsOpen) || (turned != null && Math.Abs(turned.RotationX) >= 90))
            {
                return;
            }

            string line = Line(e);
            shown.Add(Tuple.Create((object)e, depth, line));
            depth += line == null ? 0 : 1;
            foreach (FrameworkElement child in XamlLoader.ChildrenOf(e))
            {
                Walk(child, depth, shown);
            }

            foreach (MapOverlay overlay in e is Map ? ((Map)e).Layers.SelectMany(l => l) : Enumerable.Empty<MapOverlay>())
            {
                Point p = ((Map)e).ConvertGeoCoordinateToViewportPoint(overlay.GeoCoordinate);
                shown.Add(Tuple.Create((object)overlay, depth, string.Format(CultureInfo.InvariantCulture, "marker {0} @{1:0},{2:0}", overlay.GeoCoordinate, p.X, p.Y)));
                if (overlay.Content is FrameworkElement)
                {
                    Walk((FrameworkElement)overlay.Content, depth + 1, shown);
                }
            }

            foreach (DependencyProperty menu in new[] { ContextMenuService.ContextMenuProperty, CustomContextMenuService.ContextMenuProperty })
            {
                ContextMenu open = e.GetValue(menu) as ContextMenu;
                if (open != null && open.IsOpen)
                {
                    Walk(open, depth, shown);
                }
            }
        }

        /// <summary>The app ends: its closing event.</summary>
        private void Quit()
        {
            PhoneApplicationService.Current.RaiseClosing();
            this.Closed = true;
        }
    }
}
