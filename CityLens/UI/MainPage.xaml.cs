/*
 * Runs the main point-of-interest screen. It shows places over the camera while the device is held
 * in landscape and as a rotated list in portrait, with a quick card, map markers, freeze/play,
 * x-ray vision and favorites layered on top. Location callbacks from the shared engine reach
 * BigMove, and GetPOIList builds query directives for the selected category and asks the fetcher
 * or the favorites service for places. The engine's ARItemsUpdated event then delivers the items
 * to ItemListUpdated, which fills the list, widens the fetch radius and re-registers BigMove with
 * it. Engine, fetcher and favorites handlers are attached in the constructor and removed only on
 * Back navigation. View-control handlers are attached in OnNavigatedTo and removed in
 * OnNavigatedFrom on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using HERE.Account;
using HERE.Account.Phone;
using TelmeVik.Engine;
using Windows.Phone.Devices.Power;
using Microsoft.Phone.Info;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelmeVik.View;
using System.Collections.ObjectModel;
using TelmeVik.Model;
using System.Device.Location;
using System.Diagnostics;
using Microsoft.Phone.Maps.Controls;
using System.Windows.Input;
using Nokia.CityLens.BL;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Text;
using System.Threading.Tasks;
using HERE.Common;
using System.ComponentModel;
using Microsoft.Xna.Framework.GamerServices;
using CityLens.I18N;

namespace Nokia.CityLens.UI
{
    public partial class MainPage : PhoneApplicationPage
    {
        #region Private and Public Members

        /// <summary>
        /// Shared engine instance taken from AREngine.DefaultInstance. This page only subscribes to
        /// its events and reads or sets its properties.
        /// </summary>
        private IAREngine arEngine;
        /// <summary>
        /// Last item collection received in ItemListUpdated; it is scanned there to derive the next
        /// fetch radius.
        /// </summary>
        private Collection<ARItem> lvItems;

        POIFetcher poiFetcher;
        Favorites favorites;
        /// <summary>
        /// Which of the two views is active. Back-key handling and the list fade-out completion
        /// both test it.
        /// </summary>
        ViewMode viewMode;

        /// <summary>
        /// Read once in the constructor from the host size taken in portrait, so the width is the
        /// short side. For a 480 by 800 host, HeightInLandscape is 480 and HeightInPortrait is 800.
        /// </summary>
        public int HeightInLandscape { get; set; }
        public int HeightInPortrait { get; set; }
        public int HalfHeightInLandscape { get; set; }
        
        /// <summary>
        /// Static, so the total in DistanceTraveled is shared by every MainPage instance and keeps
        /// growing across visits to the page.
        /// </summary>
        private static GeoCoordinate previousLocation;
        public static int DistanceTraveled { get; private set; }

        /// <summary>
        /// Instance copy of the previous fix used by trackDistance. It starts Unknown so that the
        /// first fix only sets the location and adds no movement.
        /// </summary>
        private GeoCoordinate lastLocation = GeoCoordinate.Unknown;

        /// <summary>
        /// Overwritten in OnNavigatedTo from the Distance_units setting before the engine uses it.
        /// </summary>
        private ARDistanceUnit distanceUnit = ARDistanceUnit.Imperial;

        private TextBlock debugLabel;

        /// <summary>
        /// Radius passed to the engine for BigMove notifications. It starts at 50 and is recomputed
        /// from item distances in ItemListUpdated.
        /// </summary>
        double poiFetchDistance = 50;
        /// <summary>
        /// True once a fetch has been started for the current location. ItemListUpdated retries
        /// GetPOIList with lastLocation while it is false.
        /// </summary>
        bool locationUpdateDownloadHandled = false;

        /// <summary>
        /// POI control that is currently highlighted. Each selection handler clears the old
        /// highlight before storing a new control, so at most one stays highlighted.
        /// </summary>
        POIItemControl lastTappedControl = null;
        /// <summary>
        /// Tracks whether the quick card is open. ShowQuickPDC and HideQuickPDC are its only
        /// writers.
        /// </summary>
        bool IsQPDCOpen = false;

        /// <summary>
        /// Set just before navigating to the account page. OnNavigatedTo reads it once on return to
        /// decide whether login was abandoned, then clears it.
        /// </summary>
        bool isLoginTriggered;

        /// <summary>
        /// X-ray vision state. It is always the inverse of
        /// ARSettings.DefaultInstance.OcclusionFeatureEnabled wherever either one is written.
        /// </summary>
        bool xRayVisionIsEnabled;

        /// <summary>
        /// Blocks a second occlusion prompt while one is still open. ShowOcclusionMessagebox sets
        /// it and GetOMBResult clears it.
        /// </summary>
        private bool NoPOIsMsgBoxIsDisplayed;

        /// <summary>
        /// Last status raised by the favorites service. OnNavigatedTo checks it for LoginCancelled
        /// or LoginError when returning to the Favorites category.
        /// </summary>
        private FavoriteStatus favStatus;

        /// <summary>
        /// Replaced with a new dictionary on every GetPOIList call. The same instance is handed to
        /// the favorites service and to the fetcher.
        /// </summary>
        private Dictionary<string, object> queryDirectives;

        /// <summary>
        /// Last device orientation that a view switch was made for. UpdateViewBasedonAttitude
        /// compares against it so that frequent attitude events switch views only when the
        /// orientation really changes.
        /// </summary>
        private PageOrientation currentOrientation;

        /// <summary>
        /// Camera and List are the values assigned in this page; the back key and ListSB_Completed
        /// branch on them.
        /// </summary>
        private enum ViewMode
        {
            Camera = 0,
            List = 1,
            Map = 2,
        }

        #endregion
        #region Constructor
        public MainPage()
        {
            InitializeComponent();

            // Fetcher and engine are long-lived shared objects. Because their handlers are
            // attached here instead of in OnNavigatedTo, the page keeps receiving fetch results
            // while another page is shown on top of it.
            poiFetcher = App.POIFetcher;
            poiFetcher.FetchCompleted += poiFetchCompletion;
            poiFetcher.NetworkNotAvailable += poiFetcher_NetworkNotAvailable;
            poiFetcher.DownloadStarted += poiFetcher_DownloadStarted;

            arEngine = AREngine.DefaultInstance;
            arEngine.AttitudeChanged += arEngine_AttitudeChanged;
            arEngine.BuildingDataAvailabilityChanged += lvEngine_BuildingDataAvailabilityChanged;
            arEngine.AvailabilityOfNonOccludedPOIsChanged += lvEngine_AvailabilityOfNonOccludedPOIsChanged;
            arEngine.OcclusionStatusChanged += lvEngine_OcclusionStatusChanged;

            // Favorites status events are subscribed only when the feature setting is on. If
            // App.Favorite is still null at this point, OnNavigatedTo looks it up again later but
            // does not subscribe.
            if (AppSettings.GetSetting<bool>("Favorites_enabled"))
            {
                if (favorites == null)
                {
                    favorites = App.Favorite;
                }
                if (favorites != null)
                {
                    favorites.StatusChanged += favourites_StatusChanged;
                }
            }

            Loaded += new RoutedEventHandler(MainPage_Loaded);

            // Starting radius of 50 before any items exist. It is published to App so other code
            // sees the same value.
            poiFetchDistance = 50;
            App.POIFetchDistance = poiFetchDistance;//setting StartPoi distance to 50 meters

            // Registers DeviceLocationChanged with a distance of 0. OnNavigatedFrom passes the
            // same callback with -1 on Back navigation.
            arEngine.NotifyLocationChange(DeviceLocationChanged, 0, true);
            arEngine.ARItemsUpdated += ItemListUpdated;

            // ActualWidth and ActualHeight are read here while the page is built in portrait, so
            // width gives the landscape height. The layout root is fixed to the portrait height.
            HeightInLandscape = (int)(Application.Current.Host.Content.ActualWidth);
            HeightInPortrait = (int)(Application.Current.Host.Content.ActualHeight);
            // Integer half, for example 480 gives 240 and 481 gives 240.
            HalfHeightInLandscape = HeightInLandscape / 2;
            LayoutRoot.Height = HeightInPortrait;
            // Makes the page itself the binding source, so XAML can bind to the height properties
            // declared above.
            DataContext = this;

            // RootVisual can still be null while the first page is being built; the calibration
            // control then keeps its XAML width.
            if (Application.Current.RootVisual != null)
            {
                CalibrationControl.Width =
                Application.Current.RootVisual.RenderSize.Height;
            }
        }
        /// <summary>
        /// Handles status changes from the favorites service and stores each one in favStatus for
        /// OnNavigatedTo. The cases that show boxes or change the card run their UI work through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        void  favourites_StatusChanged(FavoriteStatus status)
        {
            favStatus = status;
            switch (status)
            {
                case FavoriteStatus.NoFavoritesFound:
                    // With no favorites while the Favorites category is selected, there is nothing
                    // to show, so the page reports it and leaves. In any other category it only
                    // refreshes the favorite badges on the POI view.
                    if (App.SelectedCategory == Categories.Favorites)
                    {//Show message "no Favurites found" and navigate back to categories
                        Dispatcher.BeginInvoke(() =>
                        {
                            ShowMessagebox(StringResources.wphv_MainPageFavoritesMessage, StringResources.wphv_CategoryPageFavoritesLabel);
                            if (NavigationService.CanGoBack)
                            {
                                NavigationService.GoBack();
                            }
                        });
                    }
                    else
                    {
                        this.cityLens2DView.FavPOIIds = App.FavPlaceIds;
                        this.cityLens2DView.ApplyBadge();
                    }
                    break;

                case FavoriteStatus.LoginError:
                    Dispatcher.BeginInvoke(() =>
                    {
                        ShowMessagebox(StringResources.wpcl_ServerError);
                    });
                    break;

                // The collection changed, so badges are recomputed from App.FavPlaceIds. The
                // card's icon is refreshed only when the card is visible.
                case FavoriteStatus.CollectionUpdated:
                    this.cityLens2DView.FavPOIIds = App.FavPlaceIds;
                    this.cityLens2DView.ApplyBadge();
                    if (IsQPDCOpen)
                    {
                        quickpdc.DisplayFavIcon();
                    }
                    break;

                // Added and removed cases update both the card icon and the badge of the currently
                // selected control, so the two stay in step.
                case FavoriteStatus.FavAdded:
                    Dispatcher.BeginInvoke(() =>
                    {
                        quickpdc.DisplayFavIcon();
                        cityLens2DView.ShowBadgeToSelectedControl();
                    });
                    break;

                case FavoriteStatus.FavRemoved:
                    Dispatcher.BeginInvoke(() =>
                    {
                        quickpdc.DisplayFavIcon();
                        cityLens2DView.HideBadgeFromSelectedControl();
                    });
                    break;
                
                default:
                    break;
            };
        }

        /// <summary>
        /// Attitude arrives as pitch, roll and yaw, but only the resulting device orientation
        /// matters here. The three values are ignored.
        /// </summary>
        void arEngine_AttitudeChanged(float pitch, float roll, float yaw)
        {
            UpdateViewBasedonAttitude();
        }

        //quick pdc window
        private void ShowQuickPDC()
        {
            // The grid is made visible before the slide-in starts. HideQuickPDC only runs the
            // slide-out and leaves visibility to the animation.
            qpdcGrid.Visibility = System.Windows.Visibility.Visible;
            this.quickpdc.ShowMe();
            quickPDCSlideIn.Begin();
            IsQPDCOpen = true;
        }
        private void HideQuickPDC()
        {
            // IsQPDCOpen turns false at once, while the slide-out is still running.
            quickPDCSlideOut.Begin();
            IsQPDCOpen = false;
        }
        /// <summary>
        /// Runs once. The handler removes itself at the end so later Loaded events do not restart
        /// calibration.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {             
            CalibrationControl.Start();
            // Restores the persisted x-ray choice and pushes its inverse into the occlusion
            // setting through UpdateXRayVisionIcon.
            xRayVisionIsEnabled = AppSettings.GetSetting<bool>("XRayVision_enabled");
            UpdateXRayVisionIcon();
            NoPOIsMsgBoxIsDisplayed = false;
            Loaded -= new RoutedEventHandler(MainPage_Loaded);
        }
        #endregion
        #region Internal Methods to Rotate list protrait/landscape modes
        /// <summary>
        /// Rotates the list so that it reads upright in the current page orientation. Right-to-left
        /// cultures mirror the choice.
        /// </summary>
        private void RotateListView()
        {
            // Worked cases: LandscapeLeft in a left-to-right culture gives -90 and left alignment;
            // LandscapeLeft in a right-to-left culture gives +90 and right alignment. Any other
            // orientation, including portrait, also gives +90 and right alignment.
            if ((Orientation == PageOrientation.LandscapeLeft && !App.IsCultureRTL) ||
                (Orientation == PageOrientation.LandscapeRight && App.IsCultureRTL))
            {
                listRotateTransform.Angle = -90;
                listGrid.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                listRotateTransform.Angle = 90;
                listGrid.HorizontalAlignment = HorizontalAlignment.Right;
            }            
        }

        /// <summary>
        /// The page orientation drives the list rotation. The calibration canvas follows the
        /// engine's device orientation, which can be portrait even when the page is landscape.
        /// </summary>
        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            RotateListView();

            RotateCalibrationCanvas(arEngine.DeviceOrientation == PageOrientation.PortraitUp || arEngine.DeviceOrientation == PageOrientation.PortraitDown);
            base.OnOrientationChanged(e);
        }
        #endregion

        /// <summary>
        /// Opening a map marker goes straight to the full detail page and closes any open quick
        /// card first.
        /// </summary>
        private void MapMarkerTapped(object sender, ItemEventArgs e)
        {
            POIItem poiItem = sender as POIItem;
            if (poiItem == null)
            {
                return;
            }
            HideQuickPDC();
            // Ids longer than 20 characters are passed to LaunchFullPDCPage as they are; shorter
            // ones make the detail page open by the item's GeoLocation instead.
            if (poiItem.Id.Length > 20)
                Utility.LaunchFullPDCPage(poiItem.Id);
            else
                Utility.LaunchFullPDCPage(poiItem.GeoLocation);
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MapViewMarkerClickedToOpenPDC);
        }

        /// <summary>
        /// Moves the highlight to the control of the opened marker. Null event args clear the
        /// highlight without selecting a new control.
        /// </summary>
        private void MapMarkerOpened(object sender, ItemEventArgs e)
        {
            if (lastTappedControl != null)
            {
                lastTappedControl.HighLightMe(false);
            }
            if (e != null)
            {
                lastTappedControl = e.control;
                lastTappedControl.HighLightMe(true);
            }
            else
            {
                lastTappedControl = null;
            }
        }

        // POI tapped event handler
        private void POITapped(object sender, ItemEventArgs e)
        {
            POIItem poiItem = sender as POIItem;
            if (poiItem == null)
            {
                return;
            }
            if (lastTappedControl != null && lastTappedControl.Item.Id == poiItem.Id)
            {
                HideQuickPDC();
                headingView.Visibility = System.Windows.Visibility.Visible;
                lastTappedControl.HighLightMe(false);
                lastTappedControl = null;
                return;
            }
            // The card is filled before the highlight moves, so when the card is already open it
            // simply switches to the new POI without being animated again.
            quickpdc.SetItem(poiItem);
            if (lastTappedControl != null)
            {
                lastTappedControl.HighLightMe(false);
            }
            e.control.HighLightMe(true);
            lastTappedControl = e.control;

            // The heading view is hidden while the card covers it, and the click is logged only
            // when the card opens, not when it switches POI.
            if (!(IsQPDCOpen))
            {
                ShowQuickPDC();
                headingView.Visibility = System.Windows.Visibility.Collapsed;
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.PoiClick, "Target", "Viewfinder", "MainPage");
            }
        }
        /// <summary>
        /// A non-null control selects that cluster member as a normal tap would. The play/pause
        /// buttons are then hidden and made untouchable while the card is open. A null control
        /// closes the card, clears the selection and brings back whichever play/pause icon matches
        /// the frozen state.
        /// </summary>
        private void poiArView_ClusterTap(object sender, POIItemControl ctrl)
        {
            if (ctrl != null)
            {
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.PoiClick, "Target", "ClusterViewfinder", "MainPage");
                
                // The log entry above is written even when the control has no item; only the
                // selection is skipped.
                if (ctrl.Item == null)
                {
                    return;
                }
                quickpdc.SetItem(ctrl.Item);
                if (lastTappedControl != null)
                {
                    lastTappedControl.HighLightMe(false);
                }
                ctrl.HighLightMe(true);
                lastTappedControl = ctrl;
                if (!(IsQPDCOpen))
                {
                    ShowQuickPDC();
                    headingView.Visibility = System.Windows.Visibility.Collapsed;
                }

                playControl.Opacity = 0;
                pauseControl.Opacity = 0;
                this.gridForPlayPauseImage.IsHitTestVisible = false;
            }
            else
            {
                if (IsQPDCOpen)
                {
                    HideQuickPDC();
                    headingView.Visibility = System.Windows.Visibility.Visible;
                }
                if (lastTappedControl != null)
                {
                    lastTappedControl.HighLightMe(false);
                    lastTappedControl = null;
                }
                this.gridForPlayPauseImage.IsHitTestVisible = true;
                if (arDisplay.IsFrozen)
                {
                    playControl.Opacity = 1;
                }
                else
                {
                    pauseControl.Opacity = 1;
                }
            }
        }
        /// <summary>
        /// A tap on empty space closes the card, brings back the heading and category overlays, and
        /// drops the highlight.
        /// </summary>
        private void OnEmptyTapped(object sender, Point e)
        {
            if (IsQPDCOpen)
            {
                HideQuickPDC();
                headingView.Visibility = System.Windows.Visibility.Visible;
                categoryInfoContainer.Visibility = System.Windows.Visibility.Visible;
            }
            if (lastTappedControl != null)
            {
                lastTappedControl.HighLightMe(false);
                lastTappedControl = null;
            }
        }
        /// <summary>
        /// Raised by the list view. It records the item in App.SelectedARItem and opens the full
        /// detail page. The progress bar shown here is hidden again in OnNavigatedTo when the page
        /// is returned to.
        /// </summary>
        private void POISelected(object sender, EventArgs e)
        {
            POIItem poiItem = sender as POIItem;

            if (poiItem == null)
            {
                return;
            }
            MainProgressBar.Visibility = System.Windows.Visibility.Visible;
            MainProgressBar.IsIndeterminate = true;
            //PDC
            App.SelectedARItem = poiItem;
            if (poiItem.Id.Length > 20)
                Utility.LaunchFullPDCPage(poiItem.Id);
            else
                Utility.LaunchFullPDCPage(poiItem.GeoLocation);
        }
        #region internal methods for changing the view
        /// <summary>
        /// A frozen camera view stays on screen, so rotating to portrait while frozen does not open
        /// the list. UnFreeze calls this again for PortraitUp.
        /// </summary>
        private void ShowListView()
        {
            if (arDisplay.IsFrozen)
            {
                return;
            }
            // The list view lets the phone lock when idle. ShowCameraView turns idle detection off
            // again so the screen stays on while the camera runs.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;

            listGrid.Visibility = System.Windows.Visibility.Visible;
            // The progress bar width follows the rotated layout. In list mode it spans the
            // landscape height, and in camera mode the portrait height.
            SetList(true);
            MainProgressBar.Width = HeightInLandscape;
            // viewMode changes after SetList starts the fade, but ListSB_Completed only runs when
            // the animation ends, so it already sees the new mode.
            viewMode = ViewMode.List;
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.ViewSwitch, "View", "Listview");
        }
        private void ShowCameraView()
        {
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            // The list grid is not collapsed here. SetList(false) fades it out and
            // ListSB_Completed collapses it once the fade ends, unless the list was reopened in
            // the meantime.
            cameraGrid.Visibility = System.Windows.Visibility.Visible;

            SetList(false);
            MainProgressBar.Width = HeightInPortrait;

            // The category overlay stays hidden when the POI view is in its 2D map state, matching
            // poiArView_ViewChanged.
            if (cityLens2DView.CurrentState == State.MapView_2D)
            {
                categoryInfoContainer.Visibility = System.Windows.Visibility.Collapsed;
            }

            viewMode = ViewMode.Camera;
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.ViewSwitch, "View", "Viewfinder");
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.CompassHeading, "Calibration_Error", arEngine.CompassHeadingAccuracy.ToString());
        }
        /// <summary>
        /// Fading in takes the overlay from opacity 1 to 0 and collapses it when the animation
        /// completes. Fading out makes the overlay visible first and takes it from 0 to 1, and it
        /// stays visible.
        /// </summary>
        private void FadePage(bool fadeIn)
        {
            if (fadeIn)
            {
                // The completion handler is attached for fade-in only and detaches itself, so a
                // fade-out never collapses the overlay.
                FadeTransition.Completed += FadeTransition_Completed;
            }
            else
            {
                FadeEffect.Visibility = System.Windows.Visibility.Visible;
            }
            // Stopping before changing From and To restarts the storyboard cleanly if a previous
            // fade is still running.
            this.FadeTransition.Stop();
            FadeAnimation.From = fadeIn ? 1 : 0;
            FadeAnimation.To = fadeIn ? 0 : 1;
            FadeTransition.Begin();
        }

        private void FadeTransition_Completed(object sender, EventArgs e)
        {
            FadeEffect.Visibility = System.Windows.Visibility.Collapsed;
            FadeTransition.Completed -= FadeTransition_Completed;
        }
        #endregion

        /// <summary>
        /// Leaving the page stops the display, lets the phone idle again and covers the view.
        /// Long-lived subscriptions are torn down only on Back navigation, because the page is
        /// discarded then but kept when navigating forward.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;

            this.arDisplay.Stop();
            FadePage(false);

            if (e.NavigationMode == NavigationMode.Back)
            {
                // A download still running on Back is cancelled. LastSelectedCategory is reset to
                // None so that the next arrival refetches instead of relying on a half-finished
                // result.
                if (poiFetcher.isDownloadInProgress)
                {   //If Download is triggered because of location change, cancel it.
                    poiFetcher.CancelDownload();
                    //The reason for downloading will not be valid if category changed during download, Hence  set it to none.
                    App.LastSelectedCategory = Categories.None;
                }
                poiFetcher.CancelPrefetch();
                poiFetcher.FetchCompleted -= poiFetchCompletion;
                poiFetcher.NetworkNotAvailable -= poiFetcher_NetworkNotAvailable;
                poiFetcher.DownloadStarted -= poiFetcher_DownloadStarted;
                arEngine.AttitudeChanged -= arEngine_AttitudeChanged;
                arEngine.ARItemsUpdated -= ItemListUpdated;
                // The same two location callbacks are passed with -1 in place of a distance, next
                // to the removal of the other engine handlers.
                arEngine.NotifyLocationChange(DeviceLocationChanged, -1, true);              
                arEngine.NotifyLocationChange(BigMove, -1, true);
                arEngine.BuildingDataAvailabilityChanged -= lvEngine_BuildingDataAvailabilityChanged;
                arEngine.AvailabilityOfNonOccludedPOIsChanged -= lvEngine_AvailabilityOfNonOccludedPOIsChanged;
                arEngine.OcclusionStatusChanged -= lvEngine_OcclusionStatusChanged;
                if (AppSettings.GetSetting<bool>("Favorites_enabled"))
                {
                    if (favorites != null)
                    {
                        favorites.StatusChanged -= favourites_StatusChanged;
                    }
                }
            }
            // View-control handlers are removed on every exit because OnNavigatedTo adds them on
            // every arrival. Without the removal, each return to the page would add duplicate
            // handlers.
            CalibrationControl.CalibrationAlertChange -= CalibrationControl_CalibrationAlertChange;
            cityLens2DView.ItemSelect -= POITapped;
            cityLens2DView.MapItemSelect -= MapMarkerTapped;
            cityLens2DView.MapItemOpen -= MapMarkerOpened;
            cityLens2DView.EmptyTap -= OnEmptyTapped;
            cityLens2DView.ClusterTap -= poiArView_ClusterTap;
            cityLens2DView.ViewChanged -= poiArView_ViewChanged;

            gridForXRayImage.Tap -= XRayVision_Tap;
            gridForXRayImage.MouseLeftButtonUp -= XRayVision_MouseLeftButtonUp;
            gridForXRayImage.MouseLeftButtonDown -= XRayVision_MouseLeftButtonDown;
            gridForXRayImage.MouseLeave -= XRayVision_MouseLeave;

            gridForPlayPauseImage.Tap -= PlayPause_Tap;
            gridForPlayPauseImage.MouseLeftButtonUp -= PlayPause_MouseLeftButtonUp;
            gridForPlayPauseImage.MouseLeftButtonDown -= PlayPause_MouseLeftButtonDown;
            gridForPlayPauseImage.MouseLeave -= PlayPause_MouseLeave;

            listView.ItemSelect -= POISelected;

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Called on every arrival. It works out whether a login it started was abandoned, restarts
        /// the display and settings, refreshes favorites, picks the initial view and fetch on a new
        /// navigation, and reattaches the view-control handlers.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // True only if this page started a login and no account exists afterwards. The China
            // variant checks App.Favorite and the other variant checks the signed-in account.
            bool isLoginCancelled = isLoginTriggered;
            if (App.IsChinaVariant())
            {
                isLoginCancelled &= App.Favorite == null;
            }
            else
            {
                isLoginCancelled &= AccountManager.AccountService.SignedInAccount == null;
            }
            isLoginTriggered = false;
            FadePage(true);
            MainProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            MainProgressBar.IsIndeterminate = false;
            this.arDisplay.Start();

            //Set Distance Units from settings
            string settingsDistanceUnit = AppSettings.GetSetting("Distance_units");
            // An empty setting or "metric" selects metric; any other stored value selects
            // imperial.
            if (string.IsNullOrEmpty(settingsDistanceUnit) || settingsDistanceUnit.Equals("metric"))
            {
                distanceUnit = ARDistanceUnit.Metric;
            }
            else
            {
                distanceUnit = ARDistanceUnit.Imperial;
            }

            arEngine.DistanceUnit = distanceUnit;

            if (AppSettings.GetSetting<bool>("Favorites_enabled"))
            {
                if (favorites == null)
                {
                    favorites = App.Favorite;
                }
                if (favorites != null)
                {
                    // The favorites service is given the engine's current query directives, which
                    // GetPOIList replaces with its own when it loads the Favorites category.
                    favorites.QueryDirectives = arEngine.QueryDirectives;
                }
                // Outside the Favorites category, favorites are fetched in the background so
                // badges can be drawn. Inside it, only their availability is checked, since
                // GetPOIList does the loading.
                if (App.SelectedCategory != Categories.Favorites)
                {// if Current category is not favourites try to get favourites
                    if (favorites != null)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            favorites.GetFavorites(null);
                        });
                    }
                }
                else
                {
                    if (favorites != null)
                    {
                        favorites.CheckFavoritesAvailable();
                    }
                }
                // The add-to-favorites control on the card is hidden inside the Favorites category
                // and also whenever no favorites service exists.
                if (App.SelectedCategory == Categories.Favorites)
                {
                    quickpdc.SetFavouriteVisibilty(false);
                    cityLens2DView.IsFavoriteCategory = true;
                }
                else
                {
                    quickpdc.SetFavouriteVisibilty(true);
                    cityLens2DView.IsFavoriteCategory = false;
                }
                if (favorites == null)
                {
                    quickpdc.SetFavouriteVisibilty(false);
                }
                // Coming back to the Favorites category after a failed or cancelled login may
                // leave the page. NavigateAwayIfLoginCancelled is started without being awaited
                // and swallows its own exceptions.
                if (e.NavigationMode == NavigationMode.Back && App.SelectedCategory == Categories.Favorites)
                {
                    if (favStatus == FavoriteStatus.LoginCancelled || favStatus == FavoriteStatus.LoginError)
                    {
                        NavigateAwayIfLoginCancelled(isLoginCancelled);
                    }
                }
            }

            if (e.NavigationMode == NavigationMode.New)
            {
                // A new navigation picks the view from how the device is held. An unknown
                // orientation (None) is treated as landscape and opens the camera.
                if (arEngine.DeviceOrientation == PageOrientation.LandscapeLeft ||
                    arEngine.DeviceOrientation == PageOrientation.LandscapeRight ||
                    arEngine.DeviceOrientation == PageOrientation.None)
                {
                    ShowCameraView();
                } 
                else if (arEngine.DeviceOrientation == PageOrientation.PortraitUp ||
                    arEngine.DeviceOrientation == PageOrientation.PortraitDown)
                {
                    ShowListView();
                }
                // On application start or after category change process POIs and trigger POILoading
                // based on UserLocation instead of WorldOrigin
                if (App.LastSelectedCategory != App.SelectedCategory
                    || App.SelectedCategory == Categories.Search
                    || App.SelectedCategory == Categories.Favorites)
                {
                    // A different category, or Search or Favorites, clears the old items and
                    // registers BigMove again with the current radius. Search and Favorites always
                    // start fresh because their results can change between visits.
                    App.LastSelectedCategory = App.SelectedCategory;
                    arEngine.ClearItemList();
                    poiFetcher.CheckNetworkAvailability();
                    arEngine.NotifyLocationChange(BigMove, poiFetchDistance, ARDistanceUnit.Metric, true);
                }
                else
                {
                    // Same category as before: the engine only refreshes its existing items. The
                    // flag is set first so that the following ItemListUpdated does not start
                    // another fetch.
                    locationUpdateDownloadHandled = true;
                    arEngine.Refresh();
                }
            }

            CalibrationControl.CalibrationAlertChange += CalibrationControl_CalibrationAlertChange;
            cityLens2DView.ItemSelect += POITapped;
            cityLens2DView.MapItemSelect += MapMarkerTapped;
            cityLens2DView.MapItemOpen += MapMarkerOpened;
            cityLens2DView.EmptyTap += OnEmptyTapped;
            cityLens2DView.ClusterTap += poiArView_ClusterTap;
            cityLens2DView.ViewChanged += poiArView_ViewChanged;

            gridForXRayImage.Tap += XRayVision_Tap;
            gridForXRayImage.MouseLeftButtonDown += XRayVision_MouseLeftButtonDown;
            gridForXRayImage.MouseLeftButtonUp += XRayVision_MouseLeftButtonUp;
            gridForXRayImage.MouseLeave += XRayVision_MouseLeave;

            gridForPlayPauseImage.Tap += PlayPause_Tap;
            gridForPlayPauseImage.MouseLeftButtonDown += PlayPause_MouseLeftButtonDown;
            gridForPlayPauseImage.MouseLeftButtonUp += PlayPause_MouseLeftButtonUp;
            gridForPlayPauseImage.MouseLeave += PlayPause_MouseLeave;

            listView.ItemSelect += POISelected;

            base.OnNavigatedTo(e);
        }
        #region ViewMode Handlers       
        /// <summary>
        /// Reacts to state changes of the POI view. Expanded restores the camera overlays and
        /// reopens the card for a still-selected POI. The 2D map and navigate states hide every
        /// camera overlay and close the card.
        /// </summary>
        void poiArView_ViewChanged(State state)
        {
            if (state == State.Expanded)
            {//Show Quick PDC of selected POI with category Info if quickpdc is closed
                if (lastTappedControl != null)
                {
                    quickpdc.SetItem(lastTappedControl.Item);
                    ShowQuickPDC();
                    headingView.Visibility = System.Windows.Visibility.Collapsed;                    
                }
                // The heading and category overlays come back only when no selection reopened the
                // card above.
                if (!(IsQPDCOpen))
                {
                    headingView.Visibility = System.Windows.Visibility.Visible;
                    categoryInfoContainer.Visibility = System.Windows.Visibility.Visible;
                }
                gridForPlayPauseImage.Visibility = System.Windows.Visibility.Visible;
                SetXRayVisionIconVisibility();
            }
            else if (state == State.MapView_2D || state == State.Navigate)
            {//Hide the camera overlays and close quickpdc
                headingView.Visibility = System.Windows.Visibility.Collapsed;
                categoryInfoContainer.Visibility = System.Windows.Visibility.Collapsed;
                gridForXRayImage.Visibility = System.Windows.Visibility.Collapsed;
                gridForPlayPauseImage.Visibility = System.Windows.Visibility.Collapsed;
                    if (IsQPDCOpen)
                    {
                        HideQuickPDC();
                    }
            }
        }
        #endregion
        /// <summary>
        /// Back-key priority: an open calibration popup is closed and the page navigates back
        /// itself. In camera mode, an open card is closed before anything else, then an expanded
        /// cluster is collapsed, then a frozen display is unfrozen, and only then does normal back
        /// navigation happen. List mode always goes back.
        /// </summary>
        private void MainPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (CalibrationPopup.IsOpen)
            {
                CalibrationPopup.IsOpen = false;
                // The default back action is cancelled and GoBack is called directly instead. Any
                // exception from it is ignored.
                e.Cancel = true;
                if (this.NavigationService.CanGoBack)
                {
                    try
                    {
                        this.NavigationService.GoBack();
                    }
                    catch (Exception) {}
                }

            }
            else
                if (viewMode == ViewMode.Camera)
                {
                    if (IsQPDCOpen)
                    {//if quickpdc is open close it along with poi selection
                        HideQuickPDC();
                        headingView.Visibility = System.Windows.Visibility.Visible;
                        if (lastTappedControl != null)
                        {
                            lastTappedControl.HighLightMe(false);
                            lastTappedControl = null;
                        }
                        // Closing the card also collapses an expanded cluster in the same key
                        // press, so one press returns to the plain camera view.
                        if (this.cityLens2DView.IsClusterExpanded)
                        {//if cluster is already expanded try to collapse it and not close quickpdc
                            this.cityLens2DView.CollapseCluster();
                        }
                        e.Cancel = true;
                        return;
                    }
                    else if (cityLens2DView.IsClusterExpanded)
                    {//if Cluster is expanded collapse cluster and give preference to it
                        this.cityLens2DView.CollapseCluster();
                        e.Cancel = true;
                        return;
                    }
                    else if (arDisplay.IsFrozen)
                    {
                        UnFreeze(false);
                        e.Cancel = true;
                        return;
                    }
                    base.OnBackKeyPress(e);
                }
                else
                {
                    base.OnBackKeyPress(e);
                }
        }
        /// <summary>
        /// Raised by the fetcher when a download begins. It shows the indeterminate progress bar on
        /// the UI thread.
        /// </summary>
        void poiFetcher_DownloadStarted()
        {
            Dispatcher.BeginInvoke(() =>
                        {
                            MainProgressBar.Visibility = System.Windows.Visibility.Visible;
                            MainProgressBar.IsIndeterminate = true;
                        });
        }
        /// <summary>
        /// Location callback registered with a distance through NotifyLocationChange. Each call
        /// starts a fetch at the reported location and logs it.
        /// </summary>
        void BigMove(GeoCoordinate newLocation)
        {
            GetPOIList(newLocation);
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "BigMove", "True");

        }
        /// <summary>
        /// Builds the directives that label and shape the result for the selected category, then
        /// starts the load. Favorites go through the favorites service and everything else through
        /// the fetcher. The result sets locationUpdateDownloadHandled, which ItemListUpdated checks
        /// to decide on a retry.
        /// </summary>
        private async void GetPOIList(GeoCoordinate newLocation)
        {
            queryDirectives = new Dictionary<string, object>();
            // Search uses the search text as title and the default icon size for the list icon.
            // All and the named categories use their label; only the named categories also get a
            // small CategoryIconPath.
            if (App.SelectedCategory == Categories.Search)
            {
                queryDirectives["Title"] = App.SearchText;
                queryDirectives["ListIcon"] = Utility.categoryIconPath(Categories.Search);
                queryDirectives["MainPageIcon"] = Utility.categoryIconPath(Categories.Search, Utility.CategoryIconSize.Normal);
            }
            else if (App.SelectedCategory == Categories.All)
            {
                queryDirectives["Title"] = labelForCategory(App.SelectedCategory);
                queryDirectives["ListIcon"] = Utility.categoryIconPath(Categories.All, Utility.CategoryIconSize.Normal);
                queryDirectives["MainPageIcon"] = Utility.categoryIconPath(Categories.All, Utility.CategoryIconSize.Normal);
            }            
            else
            {
                queryDirectives["Title"] = labelForCategory(App.SelectedCategory);
                queryDirectives["ListIcon"] = Utility.categoryIconPath(App.SelectedCategory, Utility.CategoryIconSize.Normal);
                queryDirectives["MainPageIcon"] = Utility.categoryIconPath(App.SelectedCategory, Utility.CategoryIconSize.Normal);
                queryDirectives["CategoryIconPath"] = Utility.categoryIconPath(App.SelectedCategory, Utility.CategoryIconSize.Small);
            }
            // Flags are added only for categories listed in the Utility sets, so an absent key
            // means grouping or occlusion is left as it is.
            if (Utility.NonGroupingCategories.Contains(App.SelectedCategory))
            {
                queryDirectives["AvoidGrouping"] = true;
            }
            if (Utility.NonOccludingCategories.Contains(App.SelectedCategory))
            {
                queryDirectives["AvoidOcclusion"] = true;
            }
            if (AppSettings.GetSetting<bool>("Favorites_enabled"))
            {
                if (App.SelectedCategory == Categories.Favorites)
                {//Favourites, check for network availability, try to refresh available collection
                    // Without a network nothing is requested here, and
                    // locationUpdateDownloadHandled keeps its previous value.
                    if (poiFetcher.CheckNetworkAvailability())
                    {
                        if (favorites != null)
                        {
                            favorites.QueryDirectives = queryDirectives;
                            // When GetFavorites returns false, the user has no signed-in account
                            // and this is not the China variant, the page opens the account
                            // sign-in page. isLoginTriggered lets OnNavigatedTo recognise an
                            // abandoned login on return.
                            locationUpdateDownloadHandled = this.favorites.GetFavorites(null);
                            //Try to query for data and connect only if user not logged in.
                            if (!(locationUpdateDownloadHandled) && (AccountManager.AccountService.SignedInAccount == null && !App.IsChinaVariant()))
                            {
                                isLoginTriggered = true;
                                HERE.Account.Phone.AccountManager.NavigateToPage(AccountPages.ConnectToHereAccount, NavigationService);
                            }
                        }
                        else
                        {
                            ShowMessagebox(StringResources.wpcl_ServerError);
                        }
                    }                    
                }
                else
                {
                    locationUpdateDownloadHandled = await poiFetcher.GetPOIList(newLocation, queryDirectives);
                }
            }
            else
            {
                locationUpdateDownloadHandled = await poiFetcher.GetPOIList(newLocation, queryDirectives);
            }
        }

        // An simple mechanism to estimate the distance traveled by the user since lasttime stamp
        private static void updateDistanceTraveled(GeoCoordinate newLocation)
        {
            // An input equal to GeoCoordinate.Unknown is skipped, so no previous location is
            // stored for it.
            if (newLocation == GeoCoordinate.Unknown)
            {
                return;
            }
            if (previousLocation == null)
            {
                DistanceTraveled = 0;
                previousLocation = newLocation;
            }
            else
            {
                DistanceTraveled += (int)(previousLocation.GetDistanceTo(newLocation));
                previousLocation = newLocation;
            }
        }
        #region Animations
        // Animate show or hide of list view
        private void SetList(bool visible)
        {
            DoubleAnimation opacityAnimation = new DoubleAnimation();
            opacityAnimation.Duration = TimeSpan.FromMilliseconds(800);
            ListSB.Stop();
            // The storyboard is reused. Its single animation is rebuilt on every call so that From
            // and To always match the requested direction.
            ListSB.Children.Clear();
            if (!visible)
            {
                // The completion handler is attached only for fade-out; ListSB_Completed detaches
                // it after one run.
                ListSB.Completed += ListSB_Completed;
            }
            PropertyPath pp = new PropertyPath("Opacity");
            opacityAnimation.From = visible ? 0 : 1;
            opacityAnimation.To = visible ? 1 : 0;
            ListSB.Children.Add(opacityAnimation);
            Storyboard.SetTargetProperty(opacityAnimation, pp);
            Storyboard.SetTarget(opacityAnimation, listGrid);
            ListSB.Begin();

            RotateListView();
            RotateCalibrationCanvas(visible);
        }

        /// <summary>
        /// The list is collapsed only if the mode did not switch back to List while the fade-out
        /// was running, so a quick rotate back leaves it visible.
        /// </summary>
        private void ListSB_Completed(object sender, EventArgs e)
        {
            if (viewMode != ViewMode.List)
            {
                listGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
            ListSB.Completed -= ListSB_Completed;
        }
        #endregion

        /// <summary>
        /// Turns the calibration canvas and popup upright for the held orientation. In portrait the
        /// canvas is rotated by ±90 degrees and moved by the difference between the two heights; in
        /// landscape it is reset.
        /// </summary>
        private void RotateCalibrationCanvas(bool isPortrait)
        {
            if (isPortrait)
            {
                if ((Orientation == PageOrientation.LandscapeRight && !App.IsCultureRTL)  ||
                    (Orientation == PageOrientation.LandscapeLeft && App.IsCultureRTL))
                {
                    // With the 480 by 800 host, the offset is 800 - 480 = 320. This branch puts it
                    // in the top margin and rotates about x = 800, while the other branch puts it
                    // in the bottom margin and rotates about x = 0.
                    CalibrationCanvasTransform.Angle = 90;
                    CalibrationCanvasTransform.CenterX = HeightInPortrait;
                    CalibrationCanvas.Margin = new Thickness(0, (HeightInPortrait - HeightInLandscape), 0, 0);
                }
                else
                {
                    CalibrationCanvasTransform.Angle = -90;
                    CalibrationCanvasTransform.CenterX = 0;
                    CalibrationCanvas.Margin = new Thickness(0, 0, 0, (HeightInPortrait - HeightInLandscape));
                }

                CalibrationCanvas.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                MainProgressBar.Width = HeightInLandscape;
                // The popup width and height swap between the two modes, and its child is resized
                // to match when it is a FrameworkElement.
                CalibrationPopup.Height = LayoutRoot.Height;
                CalibrationPopup.Width = HeightInLandscape;

                var ele = CalibrationPopup.Child as FrameworkElement;
                if (ele != null)
                {
                    ele.Height = LayoutRoot.Height;
                    ele.Width = HeightInLandscape;
                }
            }
            else
            {
                CalibrationCanvasTransform.Angle = 0;
                CalibrationCanvas.VerticalAlignment = VerticalAlignment.Top;
                CalibrationCanvas.Margin = new Thickness(0, 0, 0, 0);
                MainProgressBar.Width = HeightInPortrait;
                CalibrationPopup.Height = HeightInLandscape;
                CalibrationPopup.Width = LayoutRoot.Height;

                var ele = CalibrationPopup.Child as FrameworkElement;
                if (ele != null)
                {
                    ele.Height = HeightInLandscape;
                    ele.Width = LayoutRoot.Height;
                }
            }      
        }

        // Update the current location
        private void DeviceLocationChanged(GeoCoordinate newLocation)
        {
            updateDistanceTraveled(newLocation);
            trackDistance(newLocation);
        }

        //complicated logic to see if we should be in CameraMode (Portrait) or List Mode (Hence we don't use settings)
        private void UpdateViewBasedonAttitude()
        {
            // Attitude events may not arrive on the UI thread, so the check runs through the
            // dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                // currentOrientation is not updated while calibration is open, so an orientation
                // change made during calibration is still acted on by the next attitude event
                // after the popup closes.
                if (CalibrationPopup.IsOpen)
                {//Don't need to rotate PDC if calibration alert popup is open
                    return;
                }
                if (this.currentOrientation != arEngine.DeviceOrientation)
                {
                    this.currentOrientation = arEngine.DeviceOrientation;
                    ShowCameraOrListView();
                }
            });
        }

        /// <summary>
        /// Landscape opens the camera and portrait opens the list. Any other orientation, such as
        /// None, leaves the current view as it is.
        /// </summary>
        private void ShowCameraOrListView()
        {
            if (arEngine.DeviceOrientation == PageOrientation.LandscapeLeft || 
                arEngine.DeviceOrientation == PageOrientation.LandscapeRight)
            {
                ShowCameraView();
            }
            else if (arEngine.DeviceOrientation == PageOrientation.PortraitUp || 
                arEngine.DeviceOrientation == PageOrientation.PortraitDown)
            {
                ShowListView();
            }                                                                                      
        }

        /// <summary>
        /// Adds movement to AppState.Instance.CumulativeMovement as a double, without truncation,
        /// and always stores the new location. The first fix only sets the location.
        /// </summary>
        private void trackDistance(GeoCoordinate newLocation)
        {
            if (lastLocation.IsUnknown)
            {
                AppState.Instance.Location = newLocation;
            }
            else
            {
                AppState.Instance.CumulativeMovement += lastLocation.GetDistanceTo(newLocation);
                AppState.Instance.Location = newLocation;
            }
            lastLocation = newLocation;
        }

        #region Events
        /// <summary>
        /// Completion handler for the fetcher. The progress bar is hidden for every result, then an
        /// error message is shown for parsing, empty-result and network failures. Resetting
        /// LastSelectedCategory to None makes the next new navigation refetch.
        /// </summary>
        private void poiFetchCompletion(ARErrors error, Collection<ARItem> poiItems = null)
        {
            Dispatcher.BeginInvoke(() =>
            {
                MainProgressBar.Visibility = System.Windows.Visibility.Collapsed;
                MainProgressBar.IsIndeterminate = false;
            });
            switch (error)
            {
                case ARErrors.APIParsingError:
                    {
                        App.LastSelectedCategory = Categories.None;
                        Dispatcher.BeginInvoke(() =>
                        {
                            ShowMessagebox(StringResources.wpcl_ParseErrorMessage);                            
                        });
                    }
                    break;
                case ARErrors.NoPOIsPresent:
                     {
                        // An empty Search result shows the zero-results message and keeps
                        // LastSelectedCategory. Empty results in other categories reset it and
                        // show the parse error text.
                        if (App.SelectedCategory == Categories.Search)
                        {
                            Dispatcher.BeginInvoke(() =>
                            {
                                ShowMessagebox(StringResources.wpcl_ZeroPOIFoundError);                                                                
                            });
                        }
                        else
                        {
                            Dispatcher.BeginInvoke(() =>
                            {
                                App.LastSelectedCategory = Categories.None;
                                ShowMessagebox(StringResources.wpcl_ParseErrorMessage);                                
                            });
                        }
                     }
                    break;
                case ARErrors.WebException:
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            App.LastSelectedCategory = Categories.None;                            
                            ShowMessagebox(StringResources.wpcl_ServerError);                            
                        });
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows one alert through Guide with a single OK button. The title defaults to the generic
        /// error title. If another Guide dialog is already visible, nothing is shown and no
        /// callback follows.
        /// </summary>
        private void ShowMessagebox(string msgText,string title="")
        {
            if (arEngine.DeviceOrientation == PageOrientation.PortraitUp || arEngine.DeviceOrientation == PageOrientation.PortraitDown)
            {
                // Portrait is allowed only while the message box is requested, so the system box
                // follows how the device is held. The last line restores landscape right after.
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }
            if (title.Length == 0)
            {
                title = StringResources.wpcl_ErrorMessageBoxTitle;
            }
            var buttons = new List<string> { StringResources.wpcl_ErrorMessageBoxOKButton };
            if (!Guide.IsVisible)
            {
                // The play/pause buttons are hidden while the box is open; GetMBResult shows them
                // again only when the page cannot go back.
                this.gridForPlayPauseImage.Visibility = System.Windows.Visibility.Collapsed;
                Guide.BeginShowMessageBox(title, msgText, buttons, 0, MessageBoxIcon.Alert, GetMBResult, null);
            }

            SupportedOrientations = SupportedPageOrientation.Landscape;
        }

        /// <summary>
        /// Callback for every error box from ShowMessagebox. After dismissal it goes back when
        /// possible, so each error shown this way leaves the page; otherwise it restores the
        /// play/pause buttons.
        /// </summary>
        protected void GetMBResult(IAsyncResult r)
        {
            Guide.EndShowMessageBox(r);

            Dispatcher.BeginInvoke(() =>
            {
                if (this.NavigationService.CanGoBack)
                {
                    try
                    {
                        this.NavigationService.GoBack();
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    this.gridForPlayPauseImage.Visibility = System.Windows.Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// True when the China offline account lookup returns an account.
        /// </summary>
        private static async Task<bool> IsChinaAccountAvailable()
        {
            return await AccountManager.GetChinaOfflineUserAccount() != null;
        }

        /// <summary>
        /// For the China variant, login counts as abandoned also when no offline account exists.
        /// The page then goes back if it can. All exceptions are swallowed because the caller does
        /// not await this task.
        /// </summary>
        private async Task NavigateAwayIfLoginCancelled(bool isLoginCancelled)
        {
            try
            {
                if (App.IsChinaVariant())
                {
                    isLoginCancelled = isLoginCancelled | !await IsChinaAccountAvailable();
                }

                if (isLoginCancelled && this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        /*********POI Interface Functions *******/

        // Add found POI to the arview and update the selector list as well
        /// <summary>
        /// ARItemsAdd event handler
        /// </summary>
        /// <param name="arItems"></param>
        private void ItemListUpdated(Collection<ARItem> arItems, Dictionary<string, object> queryDirectives)
        {
            // A null collection is ignored. Otherwise, any open card is closed because the item it
            // shows may no longer be in the list.
            if (arItems == null)
            {
                return;
            }
            if (IsQPDCOpen)
            {
                HideQuickPDC();
                headingView.Visibility = System.Windows.Visibility.Visible;
                if (lastTappedControl != null)
                {
                    lastTappedControl.HighLightMe(false);
                    lastTappedControl = null;
                }
            }

            lvItems = arItems;
            //Calculate only when category changes.
            poiFetchDistance = 50;
            foreach (POIItem poi in lvItems)
            {
                //divided by 2 to make smooth viewing experiance.
                var dist = (poi.Distance / 2);
                if (dist > poiFetchDistance)
                {
                    poiFetchDistance = dist;
                }
            }           
            App.POIFetchDistance = poiFetchDistance;
            // BigMove is registered again with the new radius, passed as metric, so the next fetch
            // happens after a move proportional to how spread out the results are.
            arEngine.NotifyLocationChange(BigMove, poiFetchDistance, ARDistanceUnit.Metric, false);
            if (queryDirectives != null)
            {
                // The list is refreshed only when the directives carry a Title; icons are applied
                // independently of each other.
                if (queryDirectives.ContainsKey("Title"))
                {
                    listView.ListTitle = queryDirectives["Title"] as string;
                    categoryInfo.CategoryTitle = queryDirectives["Title"] as string;                    
                    listView.Refresh(arItems);
                }
                if (queryDirectives.ContainsKey("ListIcon"))
                {
                    listView.ListIcon = queryDirectives["ListIcon"] as string;
                }
                if (queryDirectives.ContainsKey("MainPageIcon"))
                {
                    categoryInfo.CategoryIcon = queryDirectives["MainPageIcon"] as string;                    
                }                
            }
            // An empty result clears the titles and icons even if the directives supplied them.
            if (lvItems.Count == 0)
            {
                listView.ListTitle = "";
                listView.ListIcon = "";
                categoryInfo.CategoryTitle = "";
                categoryInfo.CategoryIcon = "";
            }
            // New items unfreeze the camera display so they are shown live.
            UnFreeze(true);
            if (!(poiFetcher.isDownloadInProgress))
            {
                MainProgressBar.Visibility = System.Windows.Visibility.Collapsed;
                MainProgressBar.IsIndeterminate = false;
            }
            // If the last fetch was not started or not handled, a new fetch is tried from the last
            // known location.
            if (this.locationUpdateDownloadHandled == false)
            {
                GetPOIList(this.lastLocation);
            }
        }
        /// <summary>
        /// Hands the current query directives to the display's engine before the items, using the
        /// field set by the latest GetPOIList.
        /// </summary>
        private void setDisplayARItems(System.Collections.ObjectModel.Collection<ARItem> arItems)
        {
            arDisplay.Engine.QueryDirectives = queryDirectives;
            arDisplay.ARItems = arItems;
        }
        /*********End POI Interface Functions *******/
        private void CalibrationControl_CalibrationAlertChange(bool isOpen)
        {
            if (isOpen && arDisplay.IsFrozen)
            {
                UnFreeze(true);
            }
        }
        /// <summary>
        /// Toggles freeze. It does nothing while calibration is open.
        /// </summary>
        private void FreezeUnfreeze(object sender, EventArgs e)
        {
            if (CalibrationPopup.IsOpen)
            {
                return;
            }
            if (arDisplay.IsFrozen)
            {
                UnFreeze(false);
                return;
            }
            Freeze();
        }
        /// <summary>
        /// Freezes only if the display is running. It stops an unfreeze animation still in progress
        /// so the two animations do not overlap, tells the engine to ignore motion, and switches
        /// the visible icon from pause to play.
        /// </summary>
        private void Freeze()
        {
            if (!arDisplay.IsFrozen)
            {
                if (unFreezeAnimation.GetCurrentState() != ClockState.Stopped)
                {
                    unFreezeAnimation.Stop();
                }
                freezeAnimation.Begin();
                arEngine.IgnoreMotion = true;
                this.arDisplay.Freeze();
                this.cityLens2DView.Freeze();
                
                this.pauseControl.Opacity = 0;
                this.playControl.Opacity = 1;
                this.freezeBackground.Opacity = 1;
            }
        }
        /// <summary>
        /// Does nothing unless the display is frozen. It resumes motion, unfreezes both views,
        /// returns to the list for PortraitUp and restores the pause icon and button hit-testing.
        /// </summary>
        private void UnFreeze(bool silentMode = false)
        {
            if (this.arDisplay.IsFrozen)
            {
                arEngine.IgnoreMotion = false;
                silentMode = true;
                this.arDisplay.UnFreeze();
                this.cityLens2DView.UnFreeze();
                // ShowListView returns early while the display is frozen, so it is called only
                // after arDisplay.UnFreeze().
                if (arEngine.DeviceOrientation == PageOrientation.PortraitUp)
                {
                    ShowListView();
                }
                this.pauseControl.Opacity = 1;
                this.playControl.Opacity = 0;
                this.gridForPlayPauseImage.IsHitTestVisible = true;
                
                unFreezeAnimation.Begin();
            }
        }
        #region Handle Network Error events

        /// <summary>
        /// Network loss resets LastSelectedCategory so that the next new navigation refetches, then
        /// shows the network error box, which goes back on dismissal when possible.
        /// </summary>
        void poiFetcher_NetworkNotAvailable()
        {
            Dispatcher.BeginInvoke(() =>
                        {
                            App.LastSelectedCategory = Categories.None;
                            ShowMessagebox(StringResources.wpcl_NetworkError);                            
                        });
        }
        #endregion
        
        private void MainPage_KeyUp(object sender, KeyEventArgs e)
        {
            // Platform key code 27 opens the category page.
            if (e.PlatformKeyCode == 27)
            {
                this.NavigationService.Navigate(new Uri("/UI/Category.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Maps a category to its localized title. Categories not listed, such as Search, get an
        /// empty string.
        /// </summary>
        private static string labelForCategory(Categories category)
        {
            String label = string.Empty;
            switch (category)
            {
                case Categories.Food: label = StringResources.wpcl_MainPageFoodLabel; break;
                case Categories.Hotels: label = StringResources.wphv_MainPageHotelsLabelAlt1; break;
                case Categories.Shopping: label = StringResources.wpcl_MainPageShoppingLabel; break;
                case Categories.Transportation: label = StringResources.wpcl_MainPageTransportationLabel; break;
                case Categories.Famous: label = StringResources.wpcl_MainPageFamousLabel; break;
                case Categories.Favorites: label = StringResources.wphv_MainPageFavoritesLabel; break;
                case Categories.Entertainment: label = StringResources.wpcl_MainPageEntertainmentLabel; break;
                case Categories.Sights: label = StringResources.wphv_MainPageSightsLabelAlt1; break;
                case Categories.All: label = StringResources.wpcl_MainPageAllLabel; break;
                default:
                    break;
            }
            return label;
        }


        /// <summary>
        /// Calls to this DEBUG-only method are dropped from other builds. It adds a red wrapped
        /// text block to the layout and turns on the frame-rate counter.
        /// </summary>
        [Conditional("DEBUG")]
        private void CreateDebugLabel()
        {
            this.debugLabel = new TextBlock();
            this.debugLabel.Foreground = new SolidColorBrush(Colors.Red);
            this.debugLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            this.debugLabel.Margin = new Thickness(80, 430, 80, 0);
            this.debugLabel.TextWrapping = TextWrapping.Wrap;
            this.LayoutRoot.Children.Add(this.debugLabel);
            Application.Current.Host.Settings.EnableFrameRateCounter = true;
        }

        [Conditional("DEBUG")]
        public void GetCachedCategories()
        {
            // The ClearPOICache setting works as a one-shot request: the cache is cleared if it is
            // set, and the setting is written back to false either way.
            var clearCache = AppSettings.GetSetting<bool>("ClearPOICache");
            if (clearCache)
            {
                poiFetcher.ClearPOICache();
            }
            AppSettings.SaveSetting<bool>("ClearPOICache", false);
            App.CachedCategoriesDebugMessage = poiFetcher.GetCachedCategoriesForDebugMessage();
            App.CachingCategoryDebugMessage = "";
            
        }

        /// <summary>
        /// Builds one line of diagnostics: location with accuracy, heading, pitch and roll, memory,
        /// battery, recent fetch error, occlusion debug text and cache state. It writes to
        /// debugLabel, which only CreateDebugLabel creates.
        /// </summary>
        [Conditional("DEBUG")]
        private void UpdateDebugLabel()
        {
            StringBuilder output = new StringBuilder();

            GeoCoordinate gc = arEngine.Location;
            if (gc != null)
            {
                output.Append(gc.Latitude.ToString("0.######")).Append("/")
                .Append(gc.Longitude.ToString("0.######")).Append("/")
                .Append((int)(gc.HorizontalAccuracy)).Append(" ");
            }
            else
            {
                output.Append("NaN/NaN/NaN ");
            }

            // A negative heading is moved into 0 to 359, for example -30 becomes 330.
            int heading = arEngine.CurrentHeading < 0 ? (360 + (int)(arEngine.CurrentHeading)) : (int)(arEngine.CurrentHeading);
            output.Append(heading).Append("/")
            .Append(arEngine.CompassHeadingAccuracy);

            output.Append("/P").Append(arEngine.Pitch.ToString("0.##"))
                .Append("/R").Append(arEngine.Roll.ToString("0.##"));

            // The long division happens before the conversion to double, so megabytes are whole
            // numbers; 157,810,688 bytes gives 150.
            double mem = ((long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage")) / (1024L * 1024L);
            output.Append(" ").Append(mem).Append("M");

            double peak = ((long)DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage")) / (1024L * 1024L);
            output.Append("/").Append(peak).Append("M");

            Battery battery = Battery.GetDefault();
            int power = battery.RemainingChargePercent;
            output.Append(" ").Append(power).Append("%");
            TimeSpan remainingCharge = battery.RemainingDischargeTime;
            output.Append("/").Append(String.Format("{0:D2}:{1:D2}", remainingCharge.Hours, remainingCharge.Minutes));
            output.Append(" Err Msg-").Append(poiFetcher.RecentErrMsg);
            if (ARSettings.DefaultInstance.OcclusionFeatureEnabled)
            {
                output.Append(arEngine.DebugLabel);
            }
            output.Append(" POI Cache:").Append(App.CachedCategoriesDebugMessage).Append(" Caching:").Append(App.CachingCategoryDebugMessage);
            output.Append("/ XMapVersion:").Append(App.XMapVersion);
            this.debugLabel.Text = output.ToString();
        }

        /// <summary>
        /// Applies the current x-ray state: occlusion is set to its inverse, the matching icon is
        /// loaded and the icon's visibility is re-evaluated.
        /// </summary>
        private void UpdateXRayVisionIcon()
        {
            ARSettings.DefaultInstance.OcclusionFeatureEnabled = !xRayVisionIsEnabled;
            string xRayVisionIconName = xRayVisionIsEnabled ? "/Data/x_ray_vision_enabled.png" : "/Data/x_ray_vision_disabled.png";
            this.xRayVision.Source = new BitmapImage(new Uri(xRayVisionIconName, UriKind.Relative));
            SetXRayVisionIconVisibility();
        }

        private void SetXRayVisionIconVisibility()
        {
            // The x-ray button is hidden for Search and Famous. For other categories it is shown
            // only when both building data and the center tile are available.
            if (App.SelectedCategory == Categories.Search || App.SelectedCategory == Categories.Famous)
            {
                this.xRayVision.Visibility = Visibility.Collapsed;
                this.gridForXRayImage.Visibility = Visibility.Collapsed;
            }
            else if (AREngine.DefaultInstance.BuildingDataAvailable && AREngine.DefaultInstance.CenterTileAvailable)
            {
                this.xRayVision.Visibility = Visibility.Visible;
                this.gridForXRayImage.Visibility = Visibility.Visible;
            }
            else
            {
                this.xRayVision.Visibility = Visibility.Collapsed;
                this.gridForXRayImage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Building data changes can make the x-ray button appear or disappear, so the icon is
        /// re-evaluated on the UI thread.
        /// </summary>
        private void lvEngine_BuildingDataAvailabilityChanged()
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdateXRayVisionIcon();
            });
        }

        /// <summary>
        /// With occlusion on and no unoccluded POIs left, the user is offered to switch x-ray
        /// vision on.
        /// </summary>
        private void lvEngine_AvailabilityOfNonOccludedPOIsChanged()
        {
            if (ARSettings.DefaultInstance.OcclusionFeatureEnabled &&
                !AREngine.DefaultInstance.NonOccludedPOIsAvailabile)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowOcclusionMessagebox(StringResources.wpcl_OcclusionWarningBody);
                });
            }
        }

        /// <summary>
        /// Sends occlusion events to the logger. A status starting with "occl error:" is logged as
        /// Failure with the prefix removed, so "occl error:X" becomes Failure=X. A plain status
        /// from occlusionSystem is not logged; any other entry is logged under its own name, such
        /// as XRayVision=ON.
        /// </summary>
        void LogOcclusion(string entry, string occlStatus)
        {
            Dictionary<string, string> occlParams = new Dictionary<string, string>();

            string error = "occl error:";
            if (occlStatus.StartsWith(error))
            {
                occlStatus = occlStatus.Substring(error.Length);
                occlParams.Add("Failure", occlStatus);
            }
            else
                if (entry == "occlusionSystem")
                {
                    return;//No use for logging occlusion status(switch) separately.
                }
                else
                {
                    occlParams.Add(entry, occlStatus);
                }
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.OcclusionSystem, occlParams);
        }

        /// <summary>
        /// Occlusion status changes are only logged, and through LogOcclusion only their error form
        /// produces an entry.
        /// </summary>
        private void lvEngine_OcclusionStatusChanged()
        {
            string occlStatus = AREngine.DefaultInstance.OcclusionStatus;

            LogOcclusion("occlusionSystem", occlStatus);
        }

        private void ShowOcclusionMessagebox(string msgText)
        {
            // The flag blocks a second occlusion prompt while one is pending. It is set only when
            // the prompt is shown, as only GetOMBResult clears it; a prompt skipped because another
            // box was visible leaves it clear.
            if (NoPOIsMsgBoxIsDisplayed)
            {
                return;
            }
            if (arEngine.DeviceOrientation == PageOrientation.PortraitUp || arEngine.DeviceOrientation == PageOrientation.PortraitDown)
            {
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }
            // Two buttons: index 0 accepts and index 1 declines, which GetOMBResult relies on.
            var buttons = new List<string> { StringResources.wpcl_LocationWarningControlYesButton,
                                             StringResources.wpcl_LocationWarningControlNoButton };

            // The flag is set only when the box is really shown, so a skipped prompt can be
            // offered again later.
            NoPOIsMsgBoxIsDisplayed = !Guide.IsVisible;
            if (!Guide.IsVisible)
            {
                this.gridForPlayPauseImage.Visibility = System.Windows.Visibility.Collapsed;

                Guide.BeginShowMessageBox(StringResources.wpcl_OcclusionWarningHeader,
                    msgText,
                    buttons, 0, MessageBoxIcon.Alert, GetOMBResult, null);
            }

            SupportedOrientations = SupportedPageOrientation.Landscape;
        }

        /// <summary>
        /// Callback for the occlusion prompt. It restores the play/pause buttons and clears the
        /// pending flag. Accepting turns x-ray on, disables occlusion, saves the setting and
        /// updates the icon and views on the UI thread.
        /// </summary>
        protected void GetOMBResult(IAsyncResult r)
        {
            Dispatcher.BeginInvoke(() =>
            {
                this.gridForPlayPauseImage.Visibility = System.Windows.Visibility.Visible;
            });
            var result = Guide.EndShowMessageBox(r); //0 - YES, 1- CANCEL
            NoPOIsMsgBoxIsDisplayed = false;
            if (result.HasValue && result.Value == 0)
            {
                xRayVisionIsEnabled = true;
                ARSettings.DefaultInstance.OcclusionFeatureEnabled = !xRayVisionIsEnabled;
                AppSettings.SaveSetting<bool>("XRayVision_enabled", xRayVisionIsEnabled);

                Dispatcher.BeginInvoke(() =>
                {
                    string xRayVisionIconName = "/Data/x_ray_vision_enabled.png";
                    this.xRayVision.Source = new BitmapImage(new Uri(xRayVisionIconName, UriKind.Relative));
                    this.cityLens2DView.OcclusionFlagChanged();
                    this.headingView.PerformOcclusionTransition();
                });
            }
        }

        /// <summary>
        /// Toggles x-ray vision. It logs and saves the new state, sets occlusion to its inverse and
        /// notifies both the POI view and the engine.
        /// </summary>
        private void XRayVision_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            xRayVisionIsEnabled = !xRayVisionIsEnabled;
            LogOcclusion("XRayVision", string.Format("{0}", xRayVisionIsEnabled ? "ON" : "OFF"));

            // Change Xray Vision icons
            string xrayvisionIconName = xRayVisionIsEnabled ? "/Data/x_ray_vision_enabled.png" : "/Data/x_ray_vision_disabled.png";
            this.xRayVision.Source = new BitmapImage(new Uri(xrayvisionIconName, UriKind.Relative));

            // Apply flag and save setting
            AppSettings.SaveSetting<bool>("XRayVision_enabled", xRayVisionIsEnabled);
            ARSettings.DefaultInstance.OcclusionFeatureEnabled = !xRayVisionIsEnabled;
            this.cityLens2DView.OcclusionFlagChanged();
            this.arEngine.OcclusionFlagChanged();

            // Play animation
            this.headingView.PerformOcclusionTransition();

            // When occlusion hides the POI shown in the open card, the card is closed and its
            // highlight removed, so the card never shows a hidden POI.
            if (this.IsQPDCOpen && this.lastTappedControl != null)
            {
                if (this.lastTappedControl.Item.IsOccluded)
                {
                    this.lastTappedControl.HighLightMe(false);
                    this.headingView.Visibility = System.Windows.Visibility.Visible;
                    HideQuickPDC();
                }
            }

            // After switching x-ray off, the user is prompted again if no unoccluded POIs remain.
            if (ARSettings.DefaultInstance.OcclusionFeatureEnabled && !AREngine.DefaultInstance.NonOccludedPOIsAvailabile)
            {
                ShowOcclusionMessagebox(StringResources.wpcl_OcclusionWarningBody);
            }
        }

        /// <summary>
        /// Pressing swaps in the pressed variant of the icon for the current state. Release or
        /// leaving the button restores the normal icon.
        /// </summary>
        private void XRayVision_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string xrayvisionIconName = xRayVisionIsEnabled ? "/Data/x_ray_vision_enabled_pressed.png" : "/Data/x_ray_vision_disabled_pressed.png";
            this.xRayVision.Source = new BitmapImage(new Uri(xrayvisionIconName, UriKind.Relative));
        }

        private void XRayVision_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string xrayvisionIconName = xRayVisionIsEnabled ? "/Data/x_ray_vision_enabled.png" : "/Data/x_ray_vision_disabled.png";
            this.xRayVision.Source = new BitmapImage(new Uri(xrayvisionIconName, UriKind.Relative));
        }

        private void XRayVision_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            XRayVision_MouseLeftButtonUp(sender, null);
        }

        /// <summary>
        /// Toggles freeze and logs a pause or play event. Unlike FreezeUnfreeze, it does not check
        /// the calibration popup.
        /// </summary>
        private void PlayPause_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (!arDisplay.IsFrozen)
            {
                Freeze();
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.PauseViewFinder);
            }
            else
            {
                UnFreeze(false);
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.PlayViewFinder);
            }
        }

        /// <summary>
        /// While pressed, the active icon is replaced by its pressed variant: play when frozen,
        /// pause when running.
        /// </summary>
        private void PlayPause_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (arDisplay.IsFrozen)
            {
                playControl.Opacity = 0;
                playPressedControl.Opacity = 1;
            }
            else
            {
                pauseControl.Opacity = 0;
                pausePressedControl.Opacity = 1;
            }
        }

        /// <summary>
        /// Release restores the normal icon for the current state. MouseLeave reuses this with null
        /// args so that dragging off the button also resets it.
        /// </summary>
        private void PlayPause_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (arDisplay.IsFrozen)
            {
                playControl.Opacity = 1;
                playPressedControl.Opacity = 0;
            }
            else
            {
                pauseControl.Opacity = 1;
                pausePressedControl.Opacity = 0;
            }
        }

        private void PlayPause_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PlayPause_MouseLeftButtonUp(sender, null);
        }
    }
}
