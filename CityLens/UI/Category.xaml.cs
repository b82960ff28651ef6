namespace Nokia.CityLens.UI
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Navigation;
    using System.Windows.Threading;

    using HERE.Account;
    using HERE.Account.Phone;
    using HERE.Analytics.Phone;

    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;

    using TelmeVik.Engine;
    using Nokia.CityLens.BL;

    using global::CityLens.I18N;

    using Windows.System;

    /// <summary>
    /// Partial class for CategoryPage.xaml. Handles animations, navigation, menu item clicking
    /// </summary>
    public partial class Category : PhoneApplicationPage
    {
        /// <summary>
        /// Filename to save the City user is located in.
        /// </summary>
        private const string CityFileName = "CityLocation.txt";

        /// <summary>
        /// The category selected by the user.
        /// </summary>
        private Categories selectedCategory;

        /// <summary>
        /// Timestamp when CategoryPage_Loaded function was called.
        /// </summary>
        private DateTime categoryLoaded;

        // When this Pivot is navigated to through a secondary tile, the application should ignore the previous
        // (null) navigation and return to the main page and to the category of the tile as necessary.
        /// <summary>
        /// whether the page is for secondary tile navigation
        /// </summary>
        private bool secondaryTileNavigation;

        /// <summary>
        /// When this Pivot is launched with a secondary tile for search, this is false until the search item
        /// is launched and we handle the search inside of this page. At which point, it is reset to false
        /// </summary>
        private bool secondaryTileSearch;

        /// <summary>
        /// whether RTL checked
        /// </summary>
        private bool RTLChecked = false;

        /// <summary>
        /// When this Pivot is launched with a secondary tile for a specific place then this string contains the
        /// place ID
        /// </summary>
        private string secondaryTileNavigationPlaceId = string.Empty;

        /// <summary>
        /// The favourite status of the application
        /// </summary>
        private Favorites favorites;

        // Menu items
        /// <summary>
        /// about menu item
        /// </summary>
        private ApplicationBarMenuItem aboutItem;

        /// <summary>
        /// send tracelog menu item
        /// </summary>
        private ApplicationBarMenuItem sendLogItem;

        /// <summary>
        /// sign in menu item
        /// </summary>
        private ApplicationBarMenuItem signInItem;

        /// <summary>
        /// sign out menu item
        /// </summary>
        private ApplicationBarMenuItem signOutItem;

        /// <summary>
        /// whether App bar menu is visible
        /// </summary>
        private bool appBarIsMenuVisible;

        // Feedback menu item, timer & variables
        /// <summary>
        /// feedback menu item
        /// </summary>
        private ApplicationBarMenuItem feedbackItem;

        /// <summary>
        /// feedback timer
        /// </summary>
        private DispatcherTimer feedbackTimer;

        /// <summary>
        /// reset interval value
        /// </summary>
        private int resetInterval;

        /// <summary>
        /// whether feedback launch attempt made
        /// </summary>
        private bool feedbackLaunchAttemptMade;

        /// <summary>
        /// Initializes a new instance of the <see cref="Category"/> class.
        /// Basic Constructor
        /// </summary>
        public Category()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets or sets ActiveContextMenu
        /// </summary>
        public static CustomContextMenu ActiveContextMenu { get; set; }

        /// <summary>
        /// Whenever the page is loaded, log metrics if its the first time app loads.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void CategoryPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.categoryLoaded = DateTime.Now;
            App currentApp = Application.Current as App;

            this.initAppBarResources();

            // This block runs once per process, on the first Loaded after launch. Clearing
            // App.AppLaunch stops the subscriptions from being set up twice.
            if (App.AppLaunch)
            {
                // Load cities list
                currentApp.DelayLoad();

                // Subscribe to Network City event
                if (!currentApp.IsLocationObtainedEventSubscribed())
                {
                    // The subscription is guarded so the handler is not added again when
                    // OnNavigatedTo adds it too.
                    currentApp.CityLocationObtained += this.currentApp_CityLocationObtained;
                }

                App.AppLaunch = false;

                // log launch count after first launch
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.LaunchCount, "LaunchCount", App.CurrentLaunchCount.ToString());
            }

            // Favourite place ids are reset on every load, not just the first.
            App.FavPlaceIds = new Dictionary<string, int>();

            // The app bar shows only in LandscapeLeft and never during a tile launch.
            // RotatePageToLandscapeLeft keeps the same rule when the orientation changes.
            this.ApplicationBar.IsVisible = this.Orientation == PageOrientation.LandscapeLeft && !this.secondaryTileNavigation;

            // Remove every front entry from navigation stack.
            try
            {
                // Clears the whole back stack, so the back key from this page leaves the app. Any
                // failure while clearing is swallowed and the page keeps loading.
                while (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.RemoveBackEntry();
                }
            }
            catch (Exception ex)
            {
            }

            // Handle secondary tile navigation
            if (this.secondaryTileNavigation)
            {
                // A place tile hands the id to the platform places handler. The search branch
                // below can still run in the same load.
                if (this.secondaryTileNavigationPlaceId.Length > 0)
                {
                    // they want to jump to a specific place
                    this.OnNavViaPlaceIdClick(this.secondaryTileNavigationPlaceId);
                }

                // handle searching
                if (this.secondaryTileSearch)
                {
                    // handle secondary tile navigations
                    PhoneApplicationFrame phoneApplicationFrame = Application.Current.RootVisual as PhoneApplicationFrame;
                    if (phoneApplicationFrame != null)
                    {
                        // This uses the root frame rather than this page's NavigationService, so
                        // the navigation happens from within Loaded.
                        phoneApplicationFrame.Navigate(new Uri("/UI/MainPage.xaml", UriKind.Relative));
                    }
                }
            }

            if (this.Orientation == PageOrientation.LandscapeLeft && !this.secondaryTileNavigation)
            {
                this.ApplicationBar.IsVisible = true;
            }

            // Stop loop animation
            this.TitleFadeTransition.Stop();
        }

        /// <summary>
        /// Get the place details from a place ID and load it
        /// </summary>
        /// <param name="id">The place Id</param>
        private async void OnNavViaPlaceIdClick(string id)
        {
            var uriString = "places://v1.0/?placeId=" + id;

            await Launcher.LaunchUriAsync(new Uri(uriString));
        }

        /// <summary>
        /// When City Location event obtained, City is shown at UI level.
        /// </summary>
        private void currentApp_CityLocationObtained()
        {
            App currentApp = Application.Current as App;

            // The city event may be raised off the UI thread, so the text is set through the
            // dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.CityNameText.Visibility = Visibility.Visible;
                this.CityNameText.Text = currentApp.CityName;
            });
        }

        /// <summary>
        /// When OnNavigatedTo function is called, application loads City and Category UI elements to create layout.
        /// </summary>
        /// <param name="e">NavigationEventArges</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Reset the context menu to null on return to the page
            ActiveContextMenu = null;

            // This is paired with the unsubscribe in OnNavigatedFrom, so exactly one handler is
            // attached while the page is shown.
            AccountManager.AccountService.AccountChanged += this.HereAccountChanged;
            this.SetSignInMenuItem(AccountManager.AccountService.SignedInAccount != null);

            this.HorizontalTurnstileForwardOut.Stop();
            // The flag is reset on every arrival. Only a New navigation with a query string sets
            // it again, so going back to this page shows the normal grid.
            this.secondaryTileNavigation = false;

            if (e.NavigationMode == NavigationMode.New && this.NavigationContext.QueryString.Count > 0 && this.checkLocationWarning())
            {
                // The tile flag is only set when location may be used. If consent is refused, the
                // page shows normally and the query string is ignored.
                this.secondaryTileNavigation = true;

                if (!this.NavigationContext.QueryString.ContainsKey("placeId"))
                {
                    // they haven't provided a query string place ID so either they tapped the search tile
                    // or they specified what type of place they wanted ... we need to handle these ...
                    if (this.NavigationContext.QueryString.ContainsKey("pinnedCategoryBtnName"))
                    {
                        // they want a search of one of the categories, handle it ...
                        this.secondaryTileSearch = true;
                        // An unknown button name maps to Categories.None. The tile launch is still
                        // treated as a search in that case.
                        App.SelectedCategory = categoryForCategoryBtnName(this.NavigationContext.QueryString["pinnedCategoryBtnName"]);
                    }
                    else if (this.NavigationContext.QueryString.ContainsKey("Search"))
                    {
                        // they want to search for a place type so just handle it by storing the
                        // place type in the settings ... the Search page will use it as search text
                        // when its OnNavigatedTo event occurs
                        this.secondaryTileSearch = true;
                        App.SelectedCategory = Categories.Search;
                        // The search text goes both to settings and to App.SearchText. The
                        // settings copy survives the app closing, while the in-memory copy is
                        // ready at once.
                        AppSettings.SaveSetting("SearchText", this.NavigationContext.QueryString["Search"]);
                        App.SearchText = this.NavigationContext.QueryString["Search"];
                    }
                    else if (this.NavigationContext.QueryString.ContainsKey("PlaceName"))
                    {
                        // see above
                        this.secondaryTileSearch = true;
                        App.SelectedCategory = Categories.Search;
                        AppSettings.SaveSetting("SearchText", this.NavigationContext.QueryString["PlaceName"]);
                        App.SearchText = this.NavigationContext.QueryString["PlaceName"];
                    }
                    else if (this.NavigationContext.QueryString.ContainsKey("FileToken"))
                    {
                        // file token means they wanna goto a shared location
                        this.secondaryTileSearch = true;
                        App.FileToken = this.NavigationContext.QueryString["FileToken"];
                        App.SelectedCategory = Categories.SharedFile;
                    }
                }
                else
                {
                    this.secondaryTileNavigationPlaceId = this.NavigationContext.QueryString["placeId"];
                }
            }

            // Support only landscape mode.
            this.SupportedOrientations = SupportedPageOrientation.Landscape;

            // If this is secondary tile navigation then hide the UI until we are ready to
            // show the result.
            if (this.secondaryTileNavigation)
            {
                // The page is hidden during a tile launch, because Loaded navigates straight on.
                // Without this, the tile grid would flash before the result appears.
                this.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.Visibility = Visibility.Visible;
            }

            this.LayoutRoot.Visibility = Visibility.Visible;
            this.TitlePanel.Opacity = 1;
            this.buildCategoryGrid();

            App currentApp = Application.Current as App;

            // If Network city is available then don't subscribe to event otherwise subscribe to event for further
            // updates.
            if (!string.IsNullOrEmpty(currentApp.CityName))
            {
                this.CityNameText.Visibility = Visibility.Visible;
                this.CityNameText.Text = currentApp.CityName;
            }
            else
            {
                this.CityNameText.Text = string.Empty;

                // Subscribe to Network City event
                if (!currentApp.IsLocationObtainedEventSubscribed())
                {
                    currentApp.CityLocationObtained += this.currentApp_CityLocationObtained;
                }
            }
            // The RTL margin is applied once per page instance. Without the flag, the 30 pixels
            // would be added again on every navigation, giving 60 after the second visit.
            if (!RTLChecked)
            {
                RTLChecked = true;
                if (App.IsCultureRTL)
                {
                    // Increase margin for RTL languages
                    Thickness margin = LayoutRoot.Margin;
                    margin.Left += 30;
                    LayoutRoot.Margin = margin;
                }
            }

            // The feedback item may have been shown earlier. It is taken out again once
            // showFeedbackItem says it is no longer due, for example after a submit.
            if (this.feedbackItem != null && !this.showFeedbackItem() && this.ApplicationBar.MenuItems.Contains(this.feedbackItem))
            {
                this.ApplicationBar.MenuItems.Remove(this.feedbackItem);
            }

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Whenever the event is navigated from this page on app.
        /// </summary>
        /// <param name="e">e</param>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            AccountManager.AccountService.AccountChanged -= this.HereAccountChanged;
        }

        /// <summary>
        /// Create Button for Each Category available.
        /// </summary>
        private void buildCategoryGrid()
        {
            // Need to set RotationX to 0 incase of programmatic navigation to the category page on first launch.
            // Once set to 0, can stop the underlying animation.
            this.CategoryGrid.Projection.SetValue(PlaneProjection.RotationXProperty, 0.0);

            // The grid is rebuilt on every navigation, so the old buttons are removed first to
            // avoid stacking duplicates.
            this.CategoryGrid.Children.Clear();
            var currentRow = 0;
            var currentCol = 0;
            foreach (var cat in Utility.DefaultCategories.Keys)
            {
                var selectedCategory = cat;
                var button = new Button();
                // The name is built as "Category" + enum + "Button". categoryForCategoryBtnName
                // and getCategoryButton both rely on this exact form. Renaming an enum value or
                // this pattern breaks click routing and pinned tiles.
                button.Name = "Category" + selectedCategory + "Button";
                button.BorderThickness = new Thickness(0.0);

                // Setting default padding of some surrounding region around the icon
                button.Padding = new Thickness(0.0);

                button.Width = button.Height = 172;
                button.Margin = new Thickness(-7.0, -7, -5, -5);
                button.Click += this.categoryButton_Click;
                button.Hold += this.categoryButton_Hold;
                this.addContextMenuWithMenuItems(button);

                button.Projection = new PlaneProjection();
                button.Projection.SetValue(PlaneProjection.CenterOfRotationYProperty, 1.0);
                // Each tile gets its own PlaneProjection and TranslateTransform.
                // AnimateButtonsOnClick animates their RotationX and Y, which would fail without
                // these objects.
                button.RenderTransform = new TranslateTransform();

                var grid = new Grid();
                grid.Margin = new Thickness(0);

                var icon = new Image();
                icon.Width = icon.Height = 148;
                icon.Margin = new Thickness(0);
                icon.Source = new BitmapImage(new Uri(Utility.categoryIconPath(selectedCategory, Utility.CategoryIconSize.Large), UriKind.Relative));
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Stretch = Stretch.Uniform;

                var pin = new Image();
                // The pin image must stay Children[1] of the grid. categoryButton_Hold and cm_Closed find it by
                // that index.
                pin.Name = selectedCategory + "Pin";
                pin.Width = pin.Height = 43;
                pin.Margin = new Thickness(0);
                pin.Opacity = 0;
                if (Utility.IsDarkTheme(this.Resources))
                {
                    pin.Source = new BitmapImage(new Uri("/Data/dark_theme/Pin_DarkThemeWXGA.png", UriKind.Relative));
                }
                else
                {
                    pin.Source = new BitmapImage(new Uri("/Data/light_theme/Pin_LightThemeWXGA.png", UriKind.Relative));
                }

                // Tiles in the first column use a slightly smaller right offset for the pin, -8
                // instead of -10.
                if (currentCol == 0)
                {
                    pin.Margin = new Thickness(0, -11, -8, 0);
                }
                else
                {
                    pin.Margin = new Thickness(0, -11, -10, 0);
                }

                pin.HorizontalAlignment = HorizontalAlignment.Right;
                pin.VerticalAlignment = VerticalAlignment.Top;

                var label = new TextBlock();
                label.HorizontalAlignment = HorizontalAlignment.Left;
                label.VerticalAlignment = VerticalAlignment.Bottom;
                label.Margin = new Thickness(10, 0, 1, 6);

                label.Foreground = new SolidColorBrush(Colors.White);

                label.Style = (Style)Application.Current.Resources["PhoneTextNormalStyle"];
                label.FontFamily = new FontFamily("Segoe WP Semibold");
                label.FontSize = (double)Application.Current.Resources["PhoneFontSizeNormal"];
                label.Text = labelForCategory(selectedCategory);

                grid.Children.Add(icon);
                grid.Children.Add(pin);
                grid.Children.Add(label);

                button.Content = grid;

                button.SetValue(Grid.ColumnProperty, currentCol);
                button.SetValue(Grid.RowProperty, currentRow);

                this.CategoryGrid.Children.Add(button);

                // Tiles fill row by row across the 4 columns. For example, the 5th category goes
                // to row 1, column 0. The grid defines only 3 rows, so a 13th category would fall
                // past them.
                if (++currentCol > this.CategoryGrid.ColumnDefinitions.Count - 1)
                {
                    currentCol = 0;
                    currentRow++;
                }
            }
        }

        /// <summary>
        /// When a category button is held, its pin icon is displayed.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void categoryButton_Hold(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Index 1 is the pin image added second in buildCategoryGrid.
            var pin = ((sender as Button).Content as Grid).Children[1] as Image;
            pin.Opacity = 1;
        }

        /// <summary>
        /// Add a context menu with the given items
        /// </summary>
        /// <param name="categoryBtn">The category button</param>
        private void addContextMenuWithMenuItems(Button categoryBtn)
        {
            var menu = new CustomContextMenu();
            // The Tag holds the button name, so cm_Closed can find the button again.
            var pinToStartItem = new CustomMenuItem() { Header = "Pin To Start", Tag = categoryBtn.Name };
            pinToStartItem.Click += this.pinToStart_Click;

            menu.Items.Add(pinToStartItem);

            CustomContextMenuService.SetContextMenu(categoryBtn, menu);
            menu.Closed += this.cm_Closed;
            menu.Opened += this.cm_Opened;

            menu.Style = (Style)Application.Current.Resources["CategoryContextMenuStyle"];
        }

        /// <summary>
        /// Pins the category of the menu's button to Start, unless a tile of it is pinned: the
        /// tile opens this page with the button's name as pinnedCategoryBtnName.
        /// </summary>
        /// <param name="sender">the menu item</param>
        /// <param name="e">e</param>
        private void pinToStart_Click(object sender, RoutedEventArgs e)
        {
            string btnName = (string)((CustomMenuItem)sender).Tag;
            Categories category = categoryForCategoryBtnName(btnName);
            Uri uri = new Uri("/UI/Category.xaml?pinnedCategoryBtnName=" + btnName, UriKind.Relative);
            if (ShellTile.ActiveTiles.Any(tile => tile.NavigationUri == uri))
            {
                return;
            }

            ShellTile.Create(
                uri,
                new StandardTileData { Title = labelForCategory(category), BackgroundImage = new Uri(Utility.categoryIconPath(category, Utility.CategoryIconSize.Large), UriKind.Relative) });
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.PinnedCategoryToStart, "Tile", btnName);
        }

        /// <summary>
        /// Event for opened context menu
        /// </summary>
        /// <param name="sender">the opened context menu</param>
        /// <param name="e">e</param>
        private void cm_Opened(object sender, RoutedEventArgs e)
        {
            CustomContextMenu menu = (CustomContextMenu)sender;
            // The open menu is recorded here and cleared again in OnNavigatedTo.
            ActiveContextMenu = menu;
        }

        /// <summary>
        /// Method to handle the closed context menu
        /// </summary>
        /// <param name="sender">the closed context menu</param>
        /// <param name="e">e</param>
        private void cm_Closed(object sender, RoutedEventArgs e)
        {
            CustomContextMenu menu = (CustomContextMenu)sender;
            CustomMenuItem pinToStartItem = (CustomMenuItem)menu.Items[0];
            string btnName = (string)pinToStartItem.Tag;

            // The result can be null if the grid was rebuilt while the menu was open. In that case
            // nothing is hidden.
            Button categoryBtn = this.getCategoryButton(btnName);

            if (categoryBtn != null)
            {
                // Hide pin after closing context menu
                ((categoryBtn.Content as Grid).Children[1] as Image).Opacity = 0;
            }
        }

        /// <summary>
        /// Obtain button object with the given button name from grid
        /// </summary>
        /// <param name="btnName">given category name button</param>
        /// <returns>button for matching category name</returns>
        private Button getCategoryButton(string btnName)
        {
            foreach (Button button in this.CategoryGrid.Children)
            {
                if (button.Name == btnName)
                {
                    return button;
                }
            }

            return null;
        }

        /// <summary>
        /// Obtain the category type from the button used.
        /// </summary>
        /// <param name="btnName">Name of the button clicked.</param>
        /// <returns>Category type.</returns>
        public static Categories categoryForCategoryBtnName(string btnName)
        {
            var retval = Categories.None;
            switch (btnName)
            {
                // The MyStuff tile opens search rather than a category of its own.
                case "CategoryMyStuffButton":
                    retval = Categories.Search;
                    break;
                case "CategoryFoodButton":
                    retval = Categories.Food;
                    break;
                case "CategoryAllButton":
                    retval = Categories.All;
                    break;
                case "CategoryShoppingButton":
                    retval = Categories.Shopping;
                    break;
                case "CategorySightsButton":
                    retval = Categories.Sights;
                    break;
                case "CategoryEntertainmentButton":
                    retval = Categories.Entertainment;
                    break;
                case "CategoryHotelsButton":
                    retval = Categories.Hotels;
                    break;
                case "CategoryFamousButton":
                    retval = Categories.Famous;
                    break;
                case "CategoryFavoritesButton":
                    retval = Categories.Favorites;
                    break;
                case "CategoryBusinessButton":
                    retval = Categories.Business;
                    break;
                // Button names are matched case-sensitively, so this lowercase "button" case only
                // matches a name passed in from elsewhere, such as a tile query string.
                case "CategorySightsbutton":
                    retval = Categories.Sights;
                    break;
                case "CategoryTransportationButton":
                    retval = Categories.Transportation;
                    break;
                default:
                    retval = Categories.None;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Whenever Catgory button is clicked, animates the page and navigates to the corresponding page.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void categoryButton_Click(object sender, RoutedEventArgs e)
        {
            // The warning runs before any animation, so a refused consent leaves the page
            // untouched.
            if (!this.checkLocationWarning())
            {
                return;
            }

            var source = (Button)sender;
            this.AnimateButtonsOnClick(source);
            this.FadeOutTitlePanel();
            this.HorizontalTurnstileForwardOut.Begin();
            this.ApplicationBar.IsVisible = false;
            this.selectedCategory = categoryForCategoryBtnName(source.Name);

            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.CategoryButtonClick, "name", this.selectedCategory.ToString());

            // Categories.None only shows an error. Execution still goes on to store it and
            // navigate to MainPage.
            if (this.selectedCategory == Categories.None)
            {
                MessageBox.Show(StringResources.wpcl_CategoryPageUnknownCategoryError);
            }
            App.SelectedCategory = this.selectedCategory;

            try
            {
                if (this.selectedCategory == Categories.Search)
                {
                    this.NavigationService.Navigate(new Uri("/UI/Search.xaml", UriKind.Relative));
                }
                else
                {
                    // Increment the selection count for the category selected
                    AppState.Instance.SetSelectionCount(this.selectedCategory, AppState.Instance.SelectionCount(this.selectedCategory) + 1);

                    this.NavigationService.Navigate(new Uri("/UI/MainPage.xaml", UriKind.Relative));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Compute the Y value by which the category buttons need to move
        /// </summary>
        /// <param name="selected">The category button which was touched</param>
        private void AnimateButtonsOnClick(Button selected)
        {
            // One Random is created per click and shared across all buttons. Separate seeds
            // created at the same time could repeat the same durations.
            Random rand = new Random();
            int moveYBy = 400;

            foreach (var button in this.CategoryGrid.Children)
            {
                if (button != selected)
                {
                    //// Create an animation for each button
                    DoubleAnimation moveAnimation = new DoubleAnimation();
                    // Each tile falls 400 pixels over a random 300 to 499 ms, since the upper
                    // bound of Next is exclusive. This makes the tiles drop out of step with one
                    // another.
                    moveAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(rand.Next(300, 500))); // set duration between 0.3s & 0.5s

                    // Wrapping animation in a storyboard
                    Storyboard moveYStoryboard = new Storyboard();
                    moveYStoryboard.Duration = moveAnimation.Duration;
                    moveYStoryboard.Children.Add(moveAnimation);
                    Storyboard.SetTarget(moveAnimation, button);
                    Storyboard.SetTargetProperty(moveAnimation, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
                    moveAnimation.To = moveYBy;

                    // Animation to rotate the button
                    DoubleAnimation rotateAnimation = new DoubleAnimation();
                    rotateAnimation.BeginTime = TimeSpan.FromSeconds(0.0);
                    rotateAnimation.Duration = TimeSpan.FromMilliseconds(200.0);

                    //// Wrapping animation in a storyboard
                    Storyboard rotateStoryboard = new Storyboard();
                    rotateStoryboard.Duration = rotateAnimation.Duration;
                    rotateStoryboard.Children.Add(rotateAnimation);
                    Storyboard.SetTarget(rotateAnimation, button);
                    Storyboard.SetTargetProperty(rotateAnimation, new PropertyPath("(UIElement.Projection).(PlaneProjection.RotationX)"));
                    rotateAnimation.From = 0.0;
                    rotateAnimation.To = 65.0;

                    // Animation performed on interaction
                    moveYStoryboard.Begin();
                    rotateStoryboard.Begin();
                }
            }
        }

        /// <summary>
        /// Fades out the title panel
        /// </summary>
        private void FadeOutTitlePanel()
        {
            // Fade out animation
            this.TitleFadeTransition.Stop();
            this.TitleFadeTransition.Begin();
        }

        /// <summary>
        /// Provide label to corresponding category
        /// </summary>
        /// <param name="category">Categories type</param>
        /// <returns>Label for the given category</returns>
        public static string labelForCategory(Categories category)
        {
            string val = string.Empty;
            // Any category not listed here, Search and None included, gives an empty label.
            switch (category)
            {
                case Categories.Food:
                    val = StringResources.wpcl_CategoryPageFoodLabel;
                    break;
                case Categories.Hotels:
                    val = StringResources.wphv_CategoryPageHotelsLabelAlt1;
                    break;
                case Categories.Shopping:
                    val = StringResources.wpcl_CategoryPageShoppingLabel;
                    break;
                case Categories.Transportation:
                    val = StringResources.wpcl_CategoryPageTransportationLabel;
                    break;
                case Categories.Famous:
                    val = StringResources.wpcl_CategoryPageFamousLabel;
                    break;
                case Categories.Favorites:
                    val = StringResources.wphv_CategoryPageFavoritesLabel;
                    break;
                case Categories.Entertainment:
                    val = StringResources.wpcl_CategoryPageEntertainmentLabel;
                    break;
                case Categories.Sights:
                    val = StringResources.wphv_CategoryPageSightsLabelAlt1;
                    break;
                case Categories.All:
                    val = StringResources.wpcl_CategoryPageAllLabel;
                    break;
            }

            return val;
        }

        /// <summary>
        /// Shows the load time in debug builds only.
        /// </summary>
        [Conditional("DEBUG")]
        private void showLoadTime()
        {
            TextBlock loadtime = new TextBlock();
            loadtime.VerticalAlignment = VerticalAlignment.Bottom;
            loadtime.HorizontalAlignment = HorizontalAlignment.Left;
            loadtime.Foreground = new SolidColorBrush(Colors.Red);

            // Obtain the timestamp difference between TermsOfService Loaded and Start AppNavigation.
            if (TermsOfService.tosLoaded > DateTime.MinValue)
            {
                TimeSpan difference = TermsOfService.tosLoaded.Subtract(Utility.AppStartTime);
                // Seconds and Milliseconds are components, not totals. For example, 1 min 2.050 s
                // shows as "2.50", which drops the minute and the leading zero.
                loadtime.Text = difference.Seconds.ToString() + Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator + difference.Milliseconds.ToString();
            }
            else
            {
                // The equivalent navigable category time difference is computed here.
                TimeSpan difference = this.categoryLoaded.Subtract(Utility.AppStartTime);
                loadtime.Text = difference.Seconds.ToString() + Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator + difference.Milliseconds.ToString();
            }
            loadtime.SetValue(Grid.RowProperty, 1);
            this.LayoutRoot.Children.Add(loadtime);
        }

        /// <summary>
        /// About Menu click.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void aboutMenuItem_Click(object sender, EventArgs e)
        {
            // The page is hidden before navigating, and the supported orientations follow the
            // device, so the next page can open in the current pose.
            this.Visibility = Visibility.Collapsed;
            this.LayoutRoot.Visibility = Visibility.Collapsed;
            this.setSupportedOrientations();
            this.NavigationService.Navigate(new Uri("/UI/About.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Search Menu click event
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void SearchButton_Click(object sender, EventArgs e)
        {
            this.ShowSearchPage();
        }

        /// <summary>
        /// Load Search page.
        /// </summary>
        private void ShowSearchPage()
        {
            if (!this.checkLocationWarning())
            {
                return;
            }

            this.Visibility = Visibility.Collapsed;
            this.setSupportedOrientations();
            this.NavigationService.Navigate(new Uri("/UI/Search.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Settings Menu click.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void SettingsMenuItem_Click(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
            this.LayoutRoot.Visibility = Visibility.Collapsed;
            this.setSupportedOrientations();
            this.NavigationService.Navigate(new Uri("/UI/SettingsPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Sends Log Menu Item Click.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void sendLogMenuItem_Click(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
            this.LayoutRoot.Visibility = Visibility.Collapsed;
            this.setSupportedOrientations();
        }

        /// <summary>
        /// Based on the device orientation support landscape, portrait or both.
        /// </summary>
        private void setSupportedOrientations()
        {
            // AREngine's device orientation decides what the next page allows. Any value not
            // listed falls back to both.
            if (AREngine.DefaultInstance.DeviceOrientation == PageOrientation.Landscape ||
                AREngine.DefaultInstance.DeviceOrientation == PageOrientation.LandscapeRight ||
                AREngine.DefaultInstance.DeviceOrientation == PageOrientation.LandscapeLeft)
            {
                this.SupportedOrientations = SupportedPageOrientation.Landscape;
            }
            else if (AREngine.DefaultInstance.DeviceOrientation == PageOrientation.Portrait ||
                AREngine.DefaultInstance.DeviceOrientation == PageOrientation.PortraitDown ||
                AREngine.DefaultInstance.DeviceOrientation == PageOrientation.PortraitUp)
            {
                this.SupportedOrientations = SupportedPageOrientation.Portrait;
            }
            else
            {
                this.SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            }
        }

        /// <summary>
        /// Application Bar is initialized.
        /// </summary>
        private void initAppBarResources()
        {
            try
            {
                // Returns early if a bar already exists, so items and handlers are never added
                // twice.
                if (this.ApplicationBar != null)
                {
                    return;
                }

                this.ApplicationBar = new ApplicationBar();
                this.ApplicationBar.IsVisible = false;
                this.ApplicationBar.Opacity = 1;
                this.ApplicationBar.BackgroundColor = Colors.Black;
                this.ApplicationBar.ForegroundColor = Colors.White;
                this.ApplicationBar.StateChanged += this.ApplicationBar_StateChanged;
                this.ApplicationBar.IsMenuEnabled = true;
                this.ApplicationBar.Mode = ApplicationBarMode.Minimized;

                var searchButton = new ApplicationBarIconButton();
                searchButton.IconUri = new Uri("/Data/appbar.search.png", UriKind.Relative);
                searchButton.Text = StringResources.wpcl_CategoryPageApplicationBarSearch;

                this.ApplicationBar.Buttons.Add(searchButton);
                searchButton.Click += this.SearchButton_Click;

                var settingsItem = new ApplicationBarMenuItem();
                settingsItem.Text = StringResources.wpcl_CategoryPageApplicationBarSettings;
                this.ApplicationBar.MenuItems.Add(settingsItem);
                settingsItem.Click += this.SettingsMenuItem_Click;

                // Add "Send feedback" before "About"
                if (!App.IsChinaVariant())
                {
                    this.feedbackItem = new ApplicationBarMenuItem();
                    this.feedbackItem.Text = StringResources.wpcl_CategoryPageApplicationBarFeedback;
                    if (this.showFeedbackItem())
                    {
                        this.ApplicationBar.MenuItems.Add(this.feedbackItem);
                        this.feedbackItem.Click += this.feedbackMenuItem_Click;
                    }
                    else
                    {
                        this.feedbackItem.Click += this.feedbackMenuItem_Click;

                        // Set up a timer to reveal the item in the future.
                        // Get interval in hours from config file. Validated that it is a positive integer in showFeedbackItem.
                        if (this.resetInterval > 0)
                        {
                            this.initFeedbackTimer(this.resetInterval - this.timeSinceLastFeedback());
                        }
                    }
                }

                this.aboutItem = new ApplicationBarMenuItem();
                this.aboutItem.Text = StringResources.wpcl_CategoryPageApplicationBarAbout;
                this.ApplicationBar.MenuItems.Add(this.aboutItem);
                this.aboutItem.Click += this.aboutMenuItem_Click;

                // The sign-in and sign-out items exist only when favourites are enabled and
                // available, and not in the China variant. SetSignInMenuItem returns early
                // otherwise.
                if (AppSettings.GetSetting<bool>("Favorites_enabled"))
                {
                    if (this.favorites == null)
                    {
                        this.favorites = App.Favorite;
                    }

                    if (this.favorites != null)
                    {
                        this.favorites.StatusChanged += this.favourites_StatusChanged;

                        // Favorites not supported in China
                        if (!App.IsChinaVariant())
                        {
                            this.signOutItem = new ApplicationBarMenuItem();
                            this.signOutItem.Text = StringResources.MENU_ITEM_SIGNOUT;
                            this.signOutItem.Click += this.signOut_Click;

                            this.signInItem = new ApplicationBarMenuItem();
                            this.signInItem.Text = StringResources.wphv_CategoryPageApplicationBarSignIn;
                            this.signInItem.Click += this.signIn_Click;

                            this.SetSignInMenuItem(AccountManager.AccountService.SignedInAccount != null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// User changed Here account
        /// </summary>
        /// <param name="sender">Here Account Services object</param>
        /// <param name="account">Signed-in Here account if any, null otherwise</param>
        private void HereAccountChanged(object sender, IAccount account)
        {
            this.SetSignInMenuItem(account != null);
        }

        /// <summary>
        /// set sign in menu item
        /// </summary>
        /// <param name="showSignOut">boolean variable to decide whether to show sign out</param>
        private void SetSignInMenuItem(bool showSignOut)
        {
            if (this.signInItem == null || this.signOutItem == null)
            {
                return;
            }

            // add or remove the signINMenuItem
            this.ApplicationBar.MenuItems.Remove(this.signOutItem);
            this.ApplicationBar.MenuItems.Remove(this.signInItem);

            if (showSignOut)
            {
                this.ApplicationBar.MenuItems.Add(this.signOutItem);
            }
            else
            {
                this.ApplicationBar.MenuItems.Add(this.signInItem);
            }
        }

        /// <summary>
        /// Event handler for status change
        /// </summary>
        /// <param name="status">status variable</param>
        private void favourites_StatusChanged(FavoriteStatus status)
        {
            switch (status)
            {
                case FavoriteStatus.LoginSuccess:
                    break;

                case FavoriteStatus.LoginError:
                    // Status events may arrive off the UI thread, so the message box goes through
                    // the dispatcher.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show(StringResources.wpcl_ServerError, StringResources.wpcl_ErrorMessageBoxTitle, MessageBoxButton.OK);
                    });
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Navigates to the HERE account sign in page
        /// </summary>
        /// <param name="sender">sign in</param>
        /// <param name="e">menu item selection change event</param>
        private void signIn_Click(object sender, EventArgs e)
        {
            if (this.favorites == null)
            {
                return;
            }

            AccountManager.NavigateToPage(AccountPages.SignIn, this.NavigationService, null);
        }

        /// <summary>
        /// Signs the user out from HERE
        /// </summary>
        /// <param name="sender">sign out</param>
        /// <param name="e">button event</param>
        private void signOut_Click(object sender, EventArgs e)
        {
            try
            {
                // The menu switches to sign-in at once, without waiting for the async sign-out.
                // The sign-out is not awaited, so any error from it is not caught here.
                this.SetSignInMenuItem(false);
                AccountManager.AccountService.SignOutAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Send tracelog - we want to show whether a user has clicked the menu item
        /// in Debug only so not in public release ... 
        /// </summary>
        [Conditional("DEBUG")]
        private void createLoggingItem()
        {
            this.sendLogItem = new ApplicationBarMenuItem();
            this.sendLogItem.Text = StringResources.wpcl_CategoryPageApplicationBarSendTracelog;
            this.ApplicationBar.MenuItems.Add(this.sendLogItem);
            this.sendLogItem.Click += this.sendLogMenuItem_Click;
        }

        /// <summary>
        /// Menu Bar is in Minim/Maximized state.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void ApplicationBar_StateChanged(object sender, ApplicationBarStateChangedEventArgs e)
        {
            this.appBarIsMenuVisible = e.IsMenuVisible;
            if (e.IsMenuVisible)
            {
                // The opened-menu event is logged under the MenuAboutLaunch name.
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuAboutLaunch);
            }
        }

        /// <summary>
        /// Location Warning is shown.
        /// </summary>
        /// <param name="access">Obtain current location access.</param>
        /// <returns>Warning message is closed with OK or CANCEL.</returns>
        private bool showLocationWarning(LocationAccess access)
        {
            if (access == LocationAccess.DeviceDisabled)
            {
                MessageBox.Show(StringResources.wpcl_LocationWarningControlDeviceOffMessage, StringResources.wpcl_LocationWarningControlDeviceOffMessageHeader, MessageBoxButton.OK);
                return false;
            }
            else if (access == LocationAccess.AppDisabled)
            {
                var messageBoxResult = MessageBox.Show(
                    StringResources.wphv_LocationWarningMessageAppOffBody,
                    StringResources.wphv_LocationWarningControlAppOffMessageHeader,
                    MessageBoxButton.OKCancel);
                // Only OK counts as consent. Cancel returns false.
                return messageBoxResult == MessageBoxResult.OK;
            }

            return true;
        }

        /// <summary>
        /// Checks that location is enabled on the device and for the app, asking the user to
        /// allow location access for the app if it is not.
        /// </summary>
        /// <returns>True, if location may be used.</returns>
        private bool checkLocationWarning()
        {
            if (!AREngine.DefaultInstance.DeviceLocationEnabled)
            {
                // A disabled device always blocks, whatever the user taps.
                this.showLocationWarning(LocationAccess.DeviceDisabled);
                return false;
            }
            else if (!AppSettings.GetSetting<bool>("TOS_location_enabled"))
            {
                var result = this.showLocationWarning(LocationAccess.AppDisabled);
                if (result)
                {
                    // Consent is saved, so the dialog is shown only until the user accepts once.
                    AppSettings.SaveSetting<bool>("TOS_location_enabled", true);
                }

                return result;
            }

            return true;
        }

        /// <summary>
        /// Whenever orientation is changed, rotate the page to landscape left.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void CategoryPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            this.RotatePageToLandscapeLeft();
        }

        /// <summary>
        /// If orientation is landscape right then rotate the page to landscape left
        /// </summary>
        private void RotatePageToLandscapeLeft()
        {
            if (this.Orientation == PageOrientation.LandscapeRight)
            {
                // LandscapeRight is drawn upside down by rotating 180 degrees about the centre.
                // The page then looks like LandscapeLeft, and the app bar, which cannot rotate, is
                // hidden.
                this.RenderTransformOrigin = new Point(0.5, 0.5);
                CompositeTransform ct = new CompositeTransform();
                ct.Rotation = 180;
                this.RenderTransform = ct;

                // This is for application bar
                if (this.ApplicationBar != null)
                {
                    this.ApplicationBar.IsVisible = false;
                }
            }
            else
            {
                this.RenderTransformOrigin = new Point(0.5, 0.5);
                CompositeTransform ct = new CompositeTransform();
                ct.Rotation = 0;
                this.RenderTransform = ct;

                if (this.ApplicationBar != null && !this.secondaryTileNavigation)
                {
                    this.ApplicationBar.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Event Handler for feedback menu item click
        /// </summary>
        /// <param name="sender">Feedback menu item</param>
        /// <param name="e">Event argument</param>
        private void feedbackMenuItem_Click(object sender, EventArgs e)
        {
            // Configure NPS dialog parameters
            string liveProjectId = AppSettings.GetSetting("Nps_project_id");
            string liveSourceId = AppSettings.GetSetting("Nps_source_id");
            string releaseIdentifier = DeviceInfo.CityLensVersionId;
            string localizedAppName = StringResources.wphv_AppName;
            string feedbackValueName = HacLogger.NACLogEvent.LaunchCount.ToString();
            string feedbackValue = App.CurrentLaunchCount.ToString();

            // QA is the default environment.
            string envValue = "QA";
            // Unknown or missing values stay "QA". Only "PROD" selects Production, while "QA" and
            // "IT" both map to Staging.
            switch (AppSettings.GetSetting("Nps_environment"))
            {
                case "QA":
                    envValue = "QA";
                    break;
                case "PROD":
                    envValue = "PROD";
                    break;
                case "IT":
                    envValue = "IT";
                    break;
            }

            // Set before launching, so a later read failure in timeSinceLastFeedback can disable
            // feedback for this run.
            this.feedbackLaunchAttemptMade = true;
            FeedbackConfig config = new FeedbackConfig(liveProjectId)
            {
                SourceId = liveSourceId,
                ProjectId = liveProjectId,
                Environment = (envValue == "PROD") ? FeedbackConfig.FeedbackEnvironment.Production : FeedbackConfig.FeedbackEnvironment.Staging,
                Release = releaseIdentifier,
                ApplicationName = localizedAppName,
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape,

                GenericName1 = feedbackValueName,
                GenericValue1 = feedbackValue,
                EmailOptIn = true
            };

            HacLogger.DefaultInstance.LaunchFeedbackPage(this.NavigationService, config);
        }

        /// <summary>
        /// Check if the feedback menu item should be shown.
        /// </summary>
        /// <returns>true if the feedback menu item should be shown</returns>
        private bool showFeedbackItem()
        {
            // An interval of 0 means not yet read. It is read from config once, and a missing or
            // unparseable value becomes 24 hours. A config value of 0 is read again each call, and
            // a negative one hides the item whenever the elapsed time is known.
            if (this.resetInterval == 0)
            {
                string configResetInterval = AppSettings.GetSetting("Feedback_reset_interval");
                if (!string.IsNullOrEmpty(configResetInterval))
                {
                    if (!int.TryParse(configResetInterval, out this.resetInterval))
                    {
                        // Invalid input, default to safe value
                        this.resetInterval = 24;
                    }
                }
                else
                {
                    // No reset interval in config file, default to safe value.
                    this.resetInterval = 24;
                }
            }

            int elapsedInterval = this.timeSinceLastFeedback();
            if (elapsedInterval >= 0)
            {
                if (this.resetInterval <= 0)
                {
                    // Application is configured to avoid showing the menu item
                    return false;
                }

                // Strictly greater, so at exactly 24 of 24 hours the item stays hidden.
                return elapsedInterval > this.resetInterval;
            }
            else
            {
                // When the elapsed time is unknown, the item shows by default, unless an earlier
                // launch attempt failed in this run.
                if (App.DisableFeedback)
                {
                    // If we have tried to launch a feedback form and failed, avoid trying again in this event.
                    return false;
                }

                // Could not read time since last complete; show feedback by default to allow user to issue feedback.
                return true;
            }
        }

        /// <summary>
        /// Gets the time since the last successful feedback submission
        /// </summary>
        /// <returns>elapsed hours, or -1 if unknown</returns>
        private int timeSinceLastFeedback()
        {
            int elapsedHours = -1;
            try
            {
                var timeElapsed = GetTimeSinceLastSuccessfulFeedback();
                if (timeElapsed.HasValue)
                {
                    // The cast truncates partial hours. For example, 23.9 hours counts as 23.
                    elapsedHours = (int)timeElapsed.Value.TotalHours;
                }
            }
            catch (Exception ex)
            {
                if (this.feedbackLaunchAttemptMade)
                {
                    // Only try once per application instance.
                    App.DisableFeedback = true;
                }
            }

            return elapsedHours;
        }

        /// <summary>
        /// Gets the time since the last successful feedback submission
        /// </summary>
        /// <returns>time between last successful feedback submission and this time</returns>
        internal static TimeSpan? GetTimeSinceLastSuccessfulFeedback()
        {
            string projectId;
            string sourceId;
            bool qa;
            // Only projectId is used. The source id and QA flag are read but ignored.
            GetConfiguration(out projectId, out sourceId, out qa);
            return FeedbackConfig.GetTimeSinceLastSuccessfulSubmit(projectId, new System.Reflection.AssemblyName(System.Reflection.Assembly.GetExecutingAssembly().FullName).Version.ToString());
        }

        /// <summary>
        /// Gets the projectId and sourceId from the configuration
        /// </summary>
        /// <param name="projectId">the project Id</param>
        /// <param name="sourceId">the source Id</param>
        /// <param name="useQaEnvironment">flag to indicate whether we should use the QA environment</param>
        private static void GetConfiguration(out string projectId, out string sourceId, out bool useQaEnvironment)
        {
            // Use the default values
            useQaEnvironment = false;

            // Get the Nps Source Id
            sourceId = AppSettings.GetSetting("Nps_source_id");

            // Get the Nps Project Id
            projectId = AppSettings.GetSetting("Nps_project_id");
        }

        /// <summary>
        /// Initialize a timer to reveal the feedback item after a given duration.
        /// </summary>
        /// <param name="duration">Interval in hours after which the item should be revealed.</param>
        private void initFeedbackTimer(int duration)
        {
            if (duration > 0)
            {
                if (this.feedbackTimer == null)
                {
                    this.feedbackTimer = new DispatcherTimer();
                    this.feedbackTimer.Tick += this.feedbackTimerExpired;
                }

                // The duration is in whole hours and must be above zero, or no timer starts.
                this.feedbackTimer.Interval = TimeSpan.FromHours(duration);
                this.feedbackTimer.Start();
            }
        }

        /// <summary>
        /// Event Handler for Feedback timer expire.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void feedbackTimerExpired(object sender, EventArgs e)
        {
            // Stopped first so the timer fires once. It restarts only for the 2-second retry
            // below.
            this.feedbackTimer.Stop();

            // If application bar menu is expanded then revisit this in 2s again, to prevent re-positioning while user is interacting with app bar menu.
            if (this.appBarIsMenuVisible)
            {
                this.feedbackTimer.Interval = TimeSpan.FromSeconds(2);
                this.feedbackTimer.Start();
            }
            else
            {
                // The feedback item is appended, then About is moved after it, then the log item
                // is moved last, keeping the order feedback, About, log.
                if (this.feedbackItem != null && !this.ApplicationBar.MenuItems.Contains(this.feedbackItem))
                {
                    // Remove and re-add About, Feedback, (Logging) items to have feedback before About.
                    if (this.ApplicationBar.MenuItems.Contains(this.aboutItem))
                    {
                        this.ApplicationBar.MenuItems.Remove(this.aboutItem);
                    }

                    this.ApplicationBar.MenuItems.Add(this.feedbackItem);
                    this.ApplicationBar.MenuItems.Add(this.aboutItem);
                    if (this.sendLogItem != null && this.ApplicationBar.MenuItems.Contains(this.sendLogItem))
                    {
                        this.ApplicationBar.MenuItems.Remove(this.sendLogItem);
                        this.ApplicationBar.MenuItems.Add(this.sendLogItem);
                    }
                }
            }
        }
    }
}
