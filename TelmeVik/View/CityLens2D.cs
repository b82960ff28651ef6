/*
 * Lays out point-of-interest controls on a canvas over a camera view, placing each by bearing (X)
 * and distance band (Y), and switches between that AR view and a tilted map view as device pitch
 * changes. New items arrive through OnARItemsChanged and Refresh2D, which assigns bands from the
 * mean distance, de-overlaps each band by shifting POIs, pushing them up or merging them into
 * clusters, then builds controls and map markers. Render2D, queued on the dispatcher, positions
 * and animates every control from the shared lvPoints, lvControls and lvClusterControls tables.
 * OnAttitudeChanged runs the inAR, inTransition and inMap states, and a cluster tap fans its
 * members out with spokes.
 */
namespace TelmeVik.View
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;    
    using System.Windows.Threading;
    using Microsoft.Devices.Sensors;   
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Maps.Controls;
    using Microsoft.Xna.Framework;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using Matrix = Microsoft.Xna.Framework.Matrix;
    using Point = System.Windows.Point;

    /// <summary>
    /// Provides a 2D implementation of Normal and CityLens views for Augmented Reality features of the SDK.
    /// It does not use 3D transformations. It provides support for acquiring attitude and location updates from multiple sensors.
    /// It uses traditional 2D matrix transformation to project the world point of interests around the user in camera view.
    /// </summary>
    /// <remarks> Places the content in a layer icon above the camera display provides features
    /// extended from HybridAR like auto translate to show more content in an orderly fashion, Map view, CityLens view and Collapsed view.
    /// </remarks>
    public class CityLens2D : ARView
    {
        /// <summary>
        /// Delegate to represent an event on clicking on a cluster
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="ctrl">Control of the nearest POI in the cluster</param>
        public delegate void ClusterTouchEventHandler(object sender, POIItemControl ctrl);

        /// <summary>
        /// Event when user taps on a POI group
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Touch args</param>
        public delegate void TouchEventHandler(object sender, Point e);

        /// <summary>
        /// Event when the logical viewing state of CityLens changes
        /// </summary>
        /// <param name="state">Current logical state of the view</param>
        public delegate void ViewChangeHandler(State state);

        /// <summary>
        /// Backing delegate for ClusterTap. ShowClusterPOIs raises it with the nearest member
        /// control when a cluster expands, and HideClusterPOIs raises it with null when the cluster
        /// collapses.
        /// </summary>
        private event ClusterTouchEventHandler clusterTap;
        /// <summary>
        /// Occurs when the user taps on a cluster.
        /// </summary>
        public event ClusterTouchEventHandler ClusterTap
        {
            add { this.clusterTap = (ClusterTouchEventHandler)System.Delegate.Combine(this.clusterTap, value); }
            remove
            {
                // Removal is a compare-and-swap loop. If another thread replaced the delegate
                // between the read and the exchange, CompareExchange returns the newer value, and
                // the removal is retried against that value until nothing changed in between.
                ClusterTouchEventHandler comparand = this.clusterTap;
                ClusterTouchEventHandler comparand2;
                do
                {
                    comparand2 = comparand;
                    ClusterTouchEventHandler value2 = (ClusterTouchEventHandler)System.Delegate.Remove(comparand2, value);
                    comparand = System.Threading.Interlocked.CompareExchange<ClusterTouchEventHandler>(ref this.clusterTap, value2, comparand2);
                }
                while ((object)comparand != (object)comparand2);
            }
        }

        /// <summary>
        /// Backing delegate for ViewChanged. It is raised with the new state after each switch
        /// among inAR, inTransition and inMap, whether the switch comes from pitch in
        /// OnAttitudeChanged or from a finished map storyboard in mapAnimation_Completed.
        /// </summary>
        private event ViewChangeHandler viewChanged;
        /// <summary>
        /// Event when the logical viewing state of CityLens changes
        /// </summary>
        /// <param name="state">Current logical state of the view</param>
        public event ViewChangeHandler ViewChanged
        {
            add { this.viewChanged = (ViewChangeHandler)System.Delegate.Combine(this.viewChanged, value); }
            remove
            {
                // Same retry-until-unchanged removal as ClusterTap.
                ViewChangeHandler comparand = this.viewChanged;
                ViewChangeHandler comparand2;
                do
                {
                    comparand2 = comparand;
                    ViewChangeHandler value2 = (ViewChangeHandler)System.Delegate.Remove(comparand2, value);
                    comparand = System.Threading.Interlocked.CompareExchange<ViewChangeHandler>(ref this.viewChanged, value2, comparand2);
                }
                while ((object)comparand != (object)comparand2);
            }
        }

        #region Property
        /// <summary>
        /// Copied from the engine in OnARItemsChanged before each refresh. Only its optional
        /// AvoidOcclusion entry is read, by UseOcclusionLayout, and a missing entry counts as
        /// false.
        /// </summary>
        private Dictionary<string, object> QueryDirectives { get; set; }

        /// <summary>
        /// Gets or sets the list of Ids of Favorite POI items to provide a badge on them
        /// </summary>
        /// <value>
        /// The FavPOIItems to which a badge has to be applied
        /// </value>
        public Dictionary<string, int> FavPOIIds { get; set; }

        /// <summary>
        /// Gets or sets whether the items are Favorite items to provide a badge on them
        /// </summary>
        /// <value>
        /// Whether the items are favorite
        /// </value>
        public bool IsFavoriteCategory { get; set; }
        #endregion

        #region Private Variables
        /* declaring number of View constants */
        private const int numberOfBands = 6;

        /* declaring Band constants */
        private const int bottomBandIndex = numberOfBands - 1;
        /// <summary>
        /// Indices count down from the bottom band: bottom 5, second 4, third 3, fourth 2, fifth 1,
        /// top 0. Index 0 is therefore the top row, and LayoutPOIs walks from gridRows - 1 down to
        /// 0, which moves up the screen.
        /// </summary>
        private const int secondBandIndex = bottomBandIndex - 1;
        private const int thirdBandIndex = secondBandIndex - 1;
        private const int fourthBandIndex = thirdBandIndex - 1;
        private const int fifthBandIndex = fourthBandIndex - 1;
        private const int topBandIndex = fifthBandIndex - 1;

        /* declaring Y value of Band constants */
        private const int bottomYBandValue = 356;
        /// <summary>
        /// Each band's TranslateY in pixels. Smaller values sit higher on screen, so the nearest
        /// POIs get the bottom row at 356 and the farthest rise toward 68.
        /// </summary>
        private const int secondYBandValue = 288;
        private const int thirdYBandValue = 226;
        private const int fourthYBandValue = 170;
        private const int fifthYBandValue = 119;
        private const int topYBandValue = 68;

        /* declaring Band Width scale factor constants */
        private const double bottomBandScaleFactor = 1;
        /// <summary>
        /// Render scale per band, applied to the control and to its width in poiWidthinPixel.
        /// Through poiWidthAngle, a POI in an upper band therefore takes fewer degrees when
        /// overlaps are tested. The top band reuses the fifth band's 0.716.
        /// </summary>
        private const double secondBandScaleFactor = 1;
        private const double thirdBandScaleFactor = 0.9;
        private const double fourthBandScaleFactor = 0.8;
        private const double fifthBandScaleFactor = 0.716;
        private const double topBandScaleFactor = 0.716;

        /// <summary>
        /// Cap on cluster size. After each band is laid out, LayoutPOIs sorts every cluster in that
        /// band by distance and moves the farthest extra members to the next upper band, so a
        /// cluster of 17 loses its 3 farthest members.
        /// </summary>
        private const int maxPOIsAllowedInACluster = 14;
        private const double cameraFocalLengthInmm = 28;

        /// <summary>
        /// Keys of everything placed in AR view, which are POI ids and cluster ids, mapped to world
        /// positions. Render2D iterates these keys and looks each one up in lvControls or
        /// lvClusterControls to decide which kind of control it is.
        /// </summary>
        private Dictionary<string, Vector3> lvPoints;
        /// <summary>
        /// Clusters built during layout, keyed by cluster id. Each member POI points back to its
        /// cluster through its ClusterId.
        /// </summary>
        private Dictionary<string, ARClusterItem> lvClusters;
        /// <summary>
        /// Stand-alone POI controls by POI id. While inTransition this table also holds the
        /// transition controls of cluster members.
        /// </summary>
        private Dictionary<string, POIItemControl> lvControls;
        private Dictionary<string, ARClusterControl> lvClusterControls;
        /// <summary>
        /// Starting value for nearDistance2D and for the closest-distance search in
        /// ShowClusterPOIs. Any real distance below it replaces it.
        /// </summary>
        private float farDistClipping;
        private int[] poiWidthinPixel;
        /// <summary>
        /// Angular width of a POI in each band, in whole degrees and padded by overlapBuffer.
        /// DetermineOverlaps uses half of it, truncated by integer division, on each side of an
        /// azimuth.
        /// </summary>
        private int[] poiWidthAngle;
        private int overlapBuffer;
        private Duration animationDuration;
        private int poiWidth;
        private int poiHeight;
        private int nearDistance2D;
        private int farDistance2D;
        private bool clusterViewEnabled;
        private bool clusterAnimInProgress;
        /// <summary>
        /// Engine rotation captured when a cluster is tapped.
        /// </summary>
        private Matrix attitudeOfClusterOnScreen;
        /// <summary>
        /// Anchor of the tapped cluster: the control's horizontal centre and its top, offset by
        /// (-20, +20) and clamped to the view height. Member controls fly out from this point and
        /// back to it.
        /// </summary>
        private double lastClusterControlY;
        private double lastClusterControlX;
        private ARClusterControl lastClusterControl;
        /// <summary>
        /// Free slots around the expanded cluster, computed by UpdateClusterPOIPosition and sorted
        /// by descending Y. The i-th member POI goes to the i-th slot.
        /// </summary>
        private List<POICordinate> clusterPOICordinates;
        /// <summary>
        /// Temporary member controls created for an expanded cluster, keyed by POI id. They are
        /// separate from the transition controls.
        /// </summary>
        private Dictionary<string, POIItemControl> clusterPOIItemControls;
        /// <summary>
        /// Lines from the cluster anchor to each member slot. They are drawn by ShowSpokes and
        /// removed by HideSpokes.
        /// </summary>
        private List<Line> spokes;
        /// <summary>
        /// Right and bottom limits for cluster slots. They are the canvas size minus a 0.8-scaled
        /// POI control.
        /// </summary>
        private int xLimit;
        private int yLimit;
        /// <summary>
        /// UpdateYBandUsingMeanDistance resets gridRows to numberOfBands before the band arrays are
        /// sized. GetYCordinate2D overwrites it with viewFinderHeight / rowHeight.
        /// </summary>
        private int rowHeight;
        private int gridRows;
        /// <summary>
        /// Taken from the first item's AvoidGrouping in Refresh2D. When it is false and the
        /// SeperateFurthestPOIs setting is on, GetYCordinate2D keeps one row free and shifts every
        /// result down by a row.
        /// </summary>
        private bool AvoidIsolatingFurthestPOIs;
        /// <summary>
        /// Shared storyboard. Controls add their layout and transition animations to it during
        /// Render2D, it is begun once at the end of the pass, and ARStoryboardCompleted stops and
        /// empties it.
        /// </summary>
        private Storyboard arStoryboard;
        /// <summary>
        /// True from the Begin of arStoryboard until its Completed handler runs. While it is set,
        /// Render2D does nothing and Refresh2D parks its items in pendingItemsForRefresh.
        /// </summary>
        private bool animationInProgress;
        /// <summary>
        /// True while the map's show or hide storyboard runs. It blocks Render2D and is cleared in
        /// mapAnimation_Completed or when OnAttitudeChanged cuts a transition short.
        /// </summary>
        private bool mapAnimationInProgress;
        /// <summary>
        /// Set while the dispatched body of Render2D runs. OnAttitudeChanged does not queue state
        /// work while it is set.
        /// </summary>
        private bool renderInProgress;
        /// <summary>
        /// Latest item set received during an animation. Only the last set is kept, and it is
        /// applied when the storyboard completes.
        /// </summary>
        private Collection<ARItem> pendingItemsForRefresh;
        /// <summary>
        /// Set after a new layout or a return to AR view. The next Render2D animates controls into
        /// place instead of snapping them, then clears the flag.
        /// </summary>
        private bool isFirstRenderingOfLayout;
        /// <summary>
        /// When true, Render2D uses frozenHeading and OnAttitudeChanged will not enter map view.
        /// </summary>
        private bool isFrozen;
        /// <summary>
        /// State before the current one. default(State) means no state has been chosen yet, which
        /// OnAttitudeChanged treats as the first decision and answers without a transition.
        /// </summary>
        private State lastState;
        /// <summary>
        /// Separate controls for POIs that are members of clusters, keyed by POI id. They go onto
        /// the canvas only during an AR-map transition, so each member can animate between its own
        /// map point and its band slot.
        /// </summary>
        private Dictionary<string, POIItemControl> transitionControls;
        private IAREngineInternal arEngine;
        /// <summary>
        /// True in LandscapeRight. Render2D then mirrors X as viewFinderWidth - x, and the view
        /// finder is rotated 180 degrees.
        /// </summary>
        private bool isUpsideDown = false;

        /// <summary>
        /// Set by FindViewFinderDimensions from the root visual, or 800 by 480 before one exists.
        /// </summary>
        private int viewFinderWidth;
        private int viewFinderHeight;
        private float fov;
        /// <summary>
        /// Camera view angles in radians. InitializeCameraParams and FindViewFinderDimensions
        /// convert them to degrees with MathHelper.ToDegrees.
        /// </summary>
        private float HorizontalcameraAngle = 1.143f;
        private float VerticalcameraAngle = 0.8098f;
        /// <summary>
        /// Pixels per degree: view width divided by the horizontal
        /// view angle in degrees. At 800 px and 1.143 rad (about 65.5 degrees), this is about 12.2.
        /// </summary>
        private float pixelsPerDegree;
        private double cameraFocalLengthInPixels;
        private Vector2 cameraFocalCenter;
        /// <summary>
        /// Last orientation for which view-finder dimensions were computed. A different engine
        /// orientation triggers a recompute in OnAttitudeChanged.
        /// </summary>
        private PageOrientation deviceOrientation = PageOrientation.Landscape;
        /// <summary>
        /// Holds the map and its show and hide storyboards. Both storyboards complete into
        /// mapAnimation_Completed.
        /// </summary>
        private MapContainer mapContainer;
        /// <summary>
        /// Adds and removes map markers and moves the map to the layout's bounding box. It reports
        /// marker taps and openings back to this view.
        /// </summary>
        private MapManager mapManager;
        /// <summary>
        /// Logical view state. It is read by Render2D to choose between band placement, transition
        /// animation and hiding everything for the map.
        /// </summary>
        private State currentState;

        /// <summary>
        /// Pitch limits read from ARSettings. OnAttitudeChanged compares arEngine.Pitch with
        /// pitchForTransitionEnd to choose map or AR view, and to abandon a running transition.
        /// </summary>
        private double pitchForTransitionStart;
        private double pitchForTransitionEnd;
        private double maxPitchOffset;

        /// <summary>
        /// Geographic extent of the current layout in degrees, with left and right as longitudes
        /// and top and bottom as latitudes. Refresh2D grows it from the user's location, then makes
        /// it symmetric about the user.
        /// </summary>
        private double boundingBoxLeft;
        private double boundingBoxTop;
        private double boundingBoxRight;
        private double boundingBoxBottom;

        /// <summary>
        /// Copied from ARSettings on each refresh or occlusion transition. When true, occluded POIs
        /// and clusters are hidden during rendering.
        /// </summary>
        private bool OcclusionFeatureEnabled;

        private Matrix frozenAttitude = Matrix.Identity;
        /// <summary>
        /// Heading captured by Freeze. It is used in place of the live heading while isFrozen is
        /// set.
        /// </summary>
        private double frozenHeading;
        /// <summary>
        /// Bearing limits for GetXCoordForARItem, computed in InitializeCameraParams. A bearing
        /// above cameraAngleStart or below cameraAngleEnd gets an X position; any other bearing
        /// gets -1000.
        /// </summary>
        private int cameraAngle;
        private int cameraAngleStart;
        private int cameraAngleEnd;
        /// <summary>
        /// Set by PerformOcclusionTransition. Render2D then passes true to ChangeVisibility when it
        /// shows items, and clears the flag at the end of the pass.
        /// </summary>
        private bool IsOcclusionTransition;

        /// <summary>
        /// OnAttitudeChanged returns immediately when this is false.
        /// </summary>
        private bool IsLayoutUpdateEnabled = true;

        /// <summary>
        /// Control last chosen by a tap, a map marker or a cluster expansion. Its id is passed to
        /// ShowPoiMarkers, and the badge methods act on it.
        /// </summary>
        private POIItemControl lastTappedControl;

        /// <summary>
        /// True only when the engine has building data and its centre tile, and the query did not
        /// set AvoidOcclusion to true. It enables the second, occlusion-aware layout pass and stops
        /// RemovePOIFromBand from merging non-occluded POIs.
        /// </summary>
        private bool UseOcclusionLayout
        {
            get
            {
                bool avoidOcclusion = false;
                if (QueryDirectives != null && QueryDirectives.ContainsKey("AvoidOcclusion"))
                    avoidOcclusion = (bool)QueryDirectives["AvoidOcclusion"];
                return arEngine.BuildingDataAvailable && arEngine.CenterTileAvailable && !avoidOcclusion;
            }
        }
        #endregion

        /// <summary>
        /// Initialize the AR View
        /// </summary>
        public void CameraView2D()
        {
            /*populate deltaX for items with different Ys*/
            this.poiWidthinPixel = new int[numberOfBands];
            // Pixel width per band. A poiWidth of 240 gives 240, 240, 216, 192, 171 and 171 from
            // bottom to top, since 240 * 0.716 = 171.84 truncates to 171.
            this.poiWidthinPixel[bottomBandIndex] = (int)(this.poiWidth * bottomBandScaleFactor);
            this.poiWidthinPixel[secondBandIndex] = (int)(this.poiWidth * secondBandScaleFactor);
            this.poiWidthinPixel[thirdBandIndex] = (int)(this.poiWidth * thirdBandScaleFactor);
            this.poiWidthinPixel[fourthBandIndex] = (int)(this.poiWidth * fourthBandScaleFactor);
            this.poiWidthinPixel[fifthBandIndex] = (int)(this.poiWidth * fifthBandScaleFactor);
            this.poiWidthinPixel[topBandIndex] = (int)(this.poiWidth * topBandScaleFactor);

            this.poiWidthAngle = new int[numberOfBands];
            // Convert each pixel width to degrees and add the overlap buffer. Example at about
            // 12.2 px/degree: 240 / 12.2 -> 19, plus 4 gives 23 degrees; 171 / 12.2 -> 14, plus 4
            // gives 18. This must run after FindViewFinderDimensions has set pixelsPerDegree.
            for (int i = 0; i < numberOfBands; i++)
            {
                this.poiWidthAngle[i] = (int)(this.poiWidthinPixel[i] / this.pixelsPerDegree) + this.overlapBuffer;
            }

            // Resets the cluster anchor and creates empty tables. Refresh2D fills the tables, and
            // ShowClusterPOIs fills the cluster collections.
            this.lastClusterControlY = 0;
            this.lastClusterControlX = 0;

            this.lvPoints = new Dictionary<string, Vector3>();
            this.lvClusters = new Dictionary<string, ARClusterItem>();
            this.lvControls = new Dictionary<string, POIItemControl>();
            this.lvClusterControls = new Dictionary<string, ARClusterControl>();

            this.clusterPOIItemControls = new Dictionary<string, POIItemControl>();

            this.clusterPOICordinates = new List<POICordinate>();
            this.spokes = new List<Line>();

            this.clusterViewEnabled = false;
            this.clusterAnimInProgress = false;

            // ARStoryboardCompleted clears animationInProgress and applies any deferred refresh,
            // so layout animations depend on this one subscription to the storyboard created here.
            this.arStoryboard = new Storyboard();
            this.arStoryboard.Completed += new EventHandler(ARStoryboardCompleted);
        }

        /// <summary>
        /// Creates at most one hidden control per POI id for a cluster member and keeps it in
        /// transitionControls. Only while inTransition is that control also entered into lvPoints,
        /// lvControls and the canvas, so Render2D animates it. A duplicate key throws inside the
        /// try and is ignored, so repeated calls leave one entry.
        /// </summary>
        private void addTransitionControl(POIItem poiItem)
        {
            POIItemControl tempControl;
            transitionControls.TryGetValue(poiItem.Id, out tempControl);
            if (null == tempControl)
            {
                tempControl = new POIItemControl(poiItem);
                tempControl.SetValue(Canvas.ZIndexProperty, 3);
                tempControl.Visibility = Visibility.Collapsed;
                transitionControls.Add(poiItem.Id, tempControl);
            }
            if ((State.inTransition == this.currentState) && (false == lvPoints.ContainsKey(poiItem.Id)))
            {
                try
                {
                    lvPoints.Add(poiItem.Id, poiItem.WorldLocation);
                    Children.Add(tempControl);
                    lvControls.Add(poiItem.Id, tempControl);
                }
                catch
                {
                }
            }
            
        }
        /// <summary>
        /// Reverses addTransitionControl for every stored control. The controls stay in
        /// transitionControls for reuse until Refresh2D clears that table, and removing a key or
        /// child that is not present changes nothing.
        /// </summary>
        private void removeTransitionControls()
        {
            foreach (KeyValuePair<String, POIItemControl> tuple in transitionControls)
            {
                lvPoints.Remove(tuple.Key);
                Children.Remove(tuple.Value);
                lvControls.Remove(tuple.Key);
            }
        }

        /// <summary>
        /// Keeps the map in step with the compass while inMap. The user location is pushed only
        /// when it differs, and the map turns only for changes over 2 degrees: from 90, a heading
        /// of 92 is ignored and 93 animates.
        /// </summary>
        private void updateMapHeading(int newHeading)
        {
            if (mapManager.UserLocation != this.arEngine.Location)
            {
                mapManager.UserLocation = this.arEngine.Location;
            }
            if (Math.Abs(newHeading - mapContainer.map.Heading) > 2)
            {
                mapContainer.map.SetView(mapContainer.map.Center, mapContainer.map.ZoomLevel, newHeading, MapAnimationKind.Linear);
            }
        }

        /// <summary>
        /// Turns a bearing into the left X of a POI control. Bearings below cameraAngleEnd lie
        /// right of centre at bearing * pixelsPerDegree; bearings above cameraAngleStart lie left
        /// at (360 - bearing) * pixelsPerDegree. Half of poiWidth is then subtracted. At 800 px and
        /// about 12.2 px per degree, bearing 10 gives 400 + 122 - 120, about 402, and bearing 350
        /// gives 400 - 122 - 120, about 158.
        /// </summary>
        private float GetXCoordForARItem(float itemAngle)
        {
            float x = itemAngle;

            /* Calculating the range for which we would want to display an item
                 * If P is the viewing point, A and B are extreme left and right degrees of viewing, then
                 * we want to ignore any marker that is in the obtuse sector HPB or HPA
                 */
            if ((x > this.cameraAngleStart) || (x < this.cameraAngleEnd))
            {
                float angleFromPlane;
                if (x < this.cameraAngleEnd)
                {
                    angleFromPlane = x * this.pixelsPerDegree;
                }
                else
                {
                    x = 360 - x;
                    angleFromPlane = x * this.pixelsPerDegree * -1;
                }
                return ((this.viewFinderWidth / 2) + angleFromPlane) - (this.poiWidth / 2);
            }
            // Bearings outside both limits return -1000, which Render2D treats as off screen.
            return -1000;
        }

        /// <summary>
        /// Places every AR entry in lvPoints on the UI thread. Map heading and transition
        /// storyboards are handled first, and nothing is placed while animations run or a cluster
        /// is expanded. Each POI control takes X from its bearing and Y and scale from its band, is
        /// hidden when off screen, occluded or in map view, and then snaps, animates to a new
        /// layout or animates between AR and map positions. Cluster controls follow the same rules,
        /// and all collected animations start together.
        /// </summary>
        private void Render2D()
        {
            Point poiScreenPoint = new Point();
            // Read before dispatching. The heading used is the one current when Render2D was
            // called, unless the view is frozen.
            int currentHeading = (int)this.arEngine.CurrentHeading;
            if (this.lvPoints == null || this.lvPoints.Count == 0)
            {
                return;
            }
            // Queued on the dispatcher so UI elements are touched only on the UI thread. The
            // checks inside repeat the ones above because state can change before the queued work
            // runs.
            this.Dispatcher.BeginInvoke(delegate()
            {
                // Skipping while a storyboard runs avoids overwriting transforms that are being
                // animated. ARStoryboardCompleted and mapAnimation_Completed call Render2D again
                // afterwards.
                if (this.animationInProgress || mapAnimationInProgress)
                {
                    return;
                }
                if (this.lvPoints == null || this.lvPoints.Count == 0)
                {
                    return;
                }
                this.renderInProgress = true;
                if (this.isFrozen == true)
                    currentHeading = (int)this.frozenHeading;

                this.mapManager.OcclusionFeatureEnabled = this.OcclusionFeatureEnabled;
                if (currentState == State.inMap)
                {
                    updateMapHeading(currentHeading);
                }
                else if (currentState == State.inTransition)
                {
                    // On entering a transition, the markers are hidden. The map either runs
                    // hideMap, when coming from the map, or is turned to the current heading and
                    // runs showMap, when coming from AR. Setting mapAnimationInProgress makes
                    // later passes return early, so each storyboard starts once per transition.
                    this.mapAnimationInProgress = true;
                    mapManager.HidePoiMarkers();
                    if (lastState == State.inMap)
                    {
                        mapContainer.hideMap.Begin();
                    }
                    else if (lastState == State.inAR)
                    {
                        mapContainer.map.Heading = currentHeading;
                        mapContainer.showMap.Begin();
                    }
                }

                // While a cluster is expanded, its members are placed by ShowClusterPOIs, so the
                // band layout is left untouched.
                if (this.clusterViewEnabled == true)
                    return;

                foreach (String key in this.lvPoints.Keys)
                {
                    Vector2 screenPosition = new Vector2(0, 0);
                    if (lvControls.ContainsKey(key))
                    {
                        screenPosition.X = this.GetXCoordForARItem(lvControls[key].Item.Bearing);
                        double _x;
                        // When the device is upside down, X is mirrored across the view-finder
                        // width: at 800 px, 158 becomes 642.
                        if(this.isUpsideDown)
                        {
                            _x = this.viewFinderWidth - screenPosition.X;
                        }
                        else
                        {
                            _x = screenPosition.X;
                        }
                        POIItemControl control = lvControls[key];

                        // The POI's map point is needed only during a transition, where it is the
                        // start or end of the animation.
                        if (currentState == State.inTransition)
                        {
                            poiScreenPoint = this.mapContainer.map.ConvertGeoCoordinateToViewportPoint(control.Item.GeoLocation);
                        }

                        CompositeTransform controlRenderTransform = new CompositeTransform();
                        // Band scale. The bottom and second bands keep the transform's default
                        // scale of 1, and the top band shares the fifth band's factor.
                        if (control.Item.YBand == thirdYBandValue)
                        {
                            controlRenderTransform.ScaleY = thirdBandScaleFactor;
                            controlRenderTransform.ScaleX = thirdBandScaleFactor;
                        }
                        else if (control.Item.YBand == fourthYBandValue)
                        {
                            controlRenderTransform.ScaleY = fourthBandScaleFactor;
                            controlRenderTransform.ScaleX = fourthBandScaleFactor;
                        }
                        else if ((control.Item.YBand == fifthYBandValue) || (control.Item.YBand == topYBandValue))
                        {
                            controlRenderTransform.ScaleY = fifthBandScaleFactor;
                            controlRenderTransform.ScaleX = fifthBandScaleFactor;
                        }

                        // RenderSize is 0 before the control has been measured, so the width is
                        // estimated as poiWidth times the band scale, for example 240 * 0.8 = 192
                        // in the fourth band.
                        double controlWidth = control.RenderSize.Width;
                        if(controlWidth == 0)
                            controlWidth = this.poiWidth * controlRenderTransform.ScaleX;

                        if (currentState == State.inAR)
                        {
                            // Tested on the unmirrored X. A margin of one control width on each
                            // side keeps partly visible controls shown.
                            if ((screenPosition.X < -controlWidth) || (screenPosition.X > (this.ActualWidth + controlWidth)))
                            {
                                control.ChangeVisibility(Visibility.Collapsed, false);
                                continue;
                            }
                        }

                        // Occluded POIs are hidden with ChangeVisibility's second argument set to
                        // true, the same value passed when IsOcclusionTransition shows items. The
                        // other hides in this loop pass false.
                        if (OcclusionFeatureEnabled && control.Item.IsOccluded)
                        {
                            control.ChangeVisibility(Visibility.Collapsed, true);
                            continue;
                        }
                        else
                        {
                            // In map view the AR controls are hidden, and the map markers show the
                            // POIs instead.
                            if (this.currentState == State.inMap)
                            {
                                control.ChangeVisibility(Visibility.Collapsed, false);
                                continue;
                            }
                            else if (this.currentState == State.inTransition)
                            {
                                // During a transition, visibility follows the map point instead. A
                                // point more than a control width beyond either side, or more than
                                // half the control height below the view, hides the control.
                                if ((poiScreenPoint.X < -controlWidth) || (poiScreenPoint.X > (this.ActualWidth + controlWidth)) || (poiScreenPoint.Y > (this.ActualHeight + (control.RenderSize.Height / 2))))
                                {
                                    control.ChangeVisibility(Visibility.Collapsed, false);
                                    continue;
                                }
                            }

                            // A control is shown when its map point is on screen during a
                            // transition, or otherwise when its AR X overlaps the view. A control
                            // matching neither case keeps its current visibility.
                            if (currentState == State.inTransition && (poiScreenPoint.X > 0) && (poiScreenPoint.X < this.ActualWidth))
                            {
                                control.ChangeVisibility(Visibility.Visible, false);
                            }
                            else if ((screenPosition.X + controlWidth > 0) && (screenPosition.X - controlWidth < this.ActualWidth))
                            {
                                if (IsOcclusionTransition)
                                {
                                    control.ChangeVisibility(Visibility.Visible, true);
                                }
                                else
                                {
                                    control.ChangeVisibility(Visibility.Visible, false);
                                }
                            }

                            // From map to AR, the control jumps to half scale at its map point and
                            // then animates to its band slot. From AR to map, the current band
                            // transform is applied first and the half-scale map point becomes the
                            // target. The point is lifted by half the POI height and shifted left
                            // by a quarter of it, so (300, 200) becomes (285, 170).
                            if (currentState == State.inTransition)
                            {
                                CompositeTransform controlTransform = null;
                                switch (lastState)
                                {
                                    case State.inMap:
                                        controlTransform = new CompositeTransform();
                                        controlTransform.ScaleX = 0.5;
                                        controlTransform.ScaleY = 0.5;
                                        poiScreenPoint.Y -= (this.poiHeight * controlTransform.ScaleY);
                                        poiScreenPoint.X -= ((this.poiHeight * (1 - controlTransform.ScaleX)) / 2);
                                        controlTransform.TranslateX = poiScreenPoint.X;
                                        controlTransform.TranslateY = poiScreenPoint.Y;
                                        control.RenderTransform = controlTransform;

                                        controlRenderTransform.TranslateX = _x;
                                        controlRenderTransform.TranslateY = control.Item.YBand;
                                        break;

                                    default:
                                        controlTransform = control.RenderTransform as CompositeTransform;
                                        if (controlTransform == null)
                                        {
                                            controlTransform = new CompositeTransform();
                                        }
                                        controlTransform.TranslateX = _x;
                                        controlTransform.TranslateY = control.Item.YBand;
                                        controlTransform.ScaleX = controlRenderTransform.ScaleX;
                                        controlTransform.ScaleY = controlRenderTransform.ScaleY;
                                        control.RenderTransform = controlTransform;

                                        controlRenderTransform.ScaleX = 0.5;
                                        controlRenderTransform.ScaleY = 0.5;
                                        poiScreenPoint.Y -= (this.poiHeight * controlRenderTransform.ScaleY);
                                        poiScreenPoint.X -= ((this.poiHeight * (1 - controlRenderTransform.ScaleX)) / 2);
                                        controlRenderTransform.TranslateX = poiScreenPoint.X;
                                        controlRenderTransform.TranslateY = poiScreenPoint.Y;
                                        break;
                                }
                            }
                            else
                            {
                                controlRenderTransform.TranslateX = _x;
                                controlRenderTransform.TranslateY = control.Item.YBand;
                            }
                            if (currentState == State.inTransition)
                            {
                                // AnimateTransition adds its animations to arStoryboard. The last
                                // argument tells it whether the transition runs from the map
                                // toward AR.
                                control.AnimateTransition(controlRenderTransform, this.arStoryboard, this.lastState == State.inMap);
                            }
                            else
                            {
                                // Only the first pass after a new layout animates. Later passes
                                // set the transform directly.
                                if ((isFirstRenderingOfLayout) && (control.RenderTransform is CompositeTransform))
                                {
                                    control.AnimateToNewLayout(controlRenderTransform, this.arStoryboard, this.lastState == State.inTransition);
                                }
                                else
                                {
                                    control.RenderTransform = controlRenderTransform;
                                }
                            }
                        }
                    }
                    else if (lvClusterControls.ContainsKey(key))
                    {
                        // A cluster control's angle is overwritten with the view's Heading on
                        // every pass, before X is computed from it.
                        lvClusterControls[key].Source.Angle = this.Heading;

                        screenPosition.X = this.GetXCoordForARItem((float)lvClusterControls[key].Source.Angle);
                        double _x;
                        if (this.isUpsideDown)
                        {
                            _x = this.viewFinderWidth - screenPosition.X;
                        }
                        else
                        {
                            _x = screenPosition.X;
                        }
                        ARClusterControl control = lvClusterControls[key];

                        CompositeTransform controlRenderTransform = new CompositeTransform();
                        if (control.Source.YBand == thirdYBandValue)
                        {
                            controlRenderTransform.ScaleY = thirdBandScaleFactor;
                            controlRenderTransform.ScaleX = thirdBandScaleFactor;
                        }
                        else if (control.Source.YBand == fourthYBandValue)
                        {
                            controlRenderTransform.ScaleY = fourthBandScaleFactor;
                            controlRenderTransform.ScaleX = fourthBandScaleFactor;
                        }
                        else if ((control.Source.YBand == fifthYBandValue) || (control.Source.YBand == topYBandValue))
                        {
                            controlRenderTransform.ScaleY = fifthBandScaleFactor;
                            controlRenderTransform.ScaleX = fifthBandScaleFactor;
                        }

                        double controlWidth = control.RenderSize.Width;
                        if (controlWidth == 0)
                            controlWidth = this.poiWidth * controlRenderTransform.ScaleX;

                        // Clusters are shown only in AR view. Any other state hides them, as does
                        // an off-screen position or an occluded first member. Merging requires
                        // equal occlusion, so the first member stands for the whole cluster.
                        if (currentState != State.inAR)
                        {
                            control.ChangeVisibility(Visibility.Collapsed, false);
                        }
                        else if ((screenPosition.X < -controlWidth) || (screenPosition.X > (this.ActualWidth + controlWidth)))
                        {
                            control.ChangeVisibility(Visibility.Collapsed, false);
                        }
                        else if (OcclusionFeatureEnabled && control.Source.POIItems[0].IsOccluded)
                        {
                            control.ChangeVisibility(Visibility.Collapsed, true);
                        }
                        else
                        {
                            if ((screenPosition.X > -controlWidth) && (screenPosition.X < (this.ActualWidth + controlWidth)))
                            {
                                if(IsOcclusionTransition)
                                {
                                    control.ChangeVisibility(Visibility.Visible, true);
                                }
                                else
                                {
                                    control.ChangeVisibility(Visibility.Visible, false);
                                }
                            }

                            controlRenderTransform.TranslateX = _x;
                            controlRenderTransform.TranslateY = control.Source.YBand;

                            if ((isFirstRenderingOfLayout) && (control.RenderTransform is CompositeTransform))
                            {
                                // Coming back from a transition, the cluster animates from the
                                // transform of its first member's transition control, so it
                                // appears to gather at that spot.
                                if (lastState == State.inTransition)
                                {
                                    CompositeTransform poiControlRenderTransform = transitionControls[control.Source.POIItems[0].Id].RenderTransform as CompositeTransform;
                                    if (poiControlRenderTransform != null)
                                    {
                                        control.AnimateToNewLayout(poiControlRenderTransform, controlRenderTransform, this.arStoryboard);
                                    }
                                }
                                else
                                {
                                    control.AnimateToNewLayout(controlRenderTransform, this.arStoryboard);
                                }
                            }
                            else
                            {
                                control.RenderTransform = controlRenderTransform;
                            }
                        }
                    }
                }

                // All animations queued in this pass run together. animationInProgress then blocks
                // further passes until ARStoryboardCompleted.
                if (this.arStoryboard.Children.Count > 0)
                {
                    this.animationInProgress = true;
                    this.arStoryboard.Begin();
                }
                this.isFirstRenderingOfLayout = false;
                IsOcclusionTransition = false;
                this.renderInProgress = false;
            });
        }

        /// <summary>
        /// Shows the map markers. The last tapped POI's id is passed along, or null when nothing is
        /// selected.
        /// </summary>
        private void ShowPoiMarkers()
        {
            if(this.lastTappedControl != null)
            {
                mapManager.ShowPoiMarkers(this.lastTappedControl.Item.Id);
            }
            else
            {
                mapManager.ShowPoiMarkers(null);
            }
        }

        /// <summary>
        /// Finishes a map transition started in Render2D. From AR it shows the markers, flattens
        /// the map projection and enters inMap. From the map it removes the transition controls,
        /// marks the next render as a new layout and enters inAR. lastState becomes inTransition in
        /// both cases, which later renders check to choose their entry animation.
        /// </summary>
        private void mapAnimation_Completed(object sender, EventArgs e)
        {
            if (lastState == State.inAR)
            {
                ShowPoiMarkers();

                (mapContainer.mapGrid.Projection as PlaneProjection).RotationX = 0;
                currentState = State.inMap;
            }
            else if (lastState == State.inMap)
            {
                removeTransitionControls();
                this.isFirstRenderingOfLayout = true;
                currentState = State.inAR;
            }

            lastState = State.inTransition;
            this.mapAnimationInProgress = false;
            Render2D();
            if(this.viewChanged != null)
            {
                viewChanged(currentState);
            }
        }

        /// <summary>
        /// Ends a layout animation; the guard ignores completions when Render2D began no animation.
        /// A refresh deferred during the animation is copied to a local and the field is nulled
        /// before applying it, so Refresh2D does not park it again. Otherwise a render catches up
        /// with heading changes skipped meanwhile.
        /// </summary>
        private void ARStoryboardCompleted(object source, EventArgs e)
        {
            if (this.animationInProgress)
            {
                this.arStoryboard.Stop();
                this.arStoryboard.Children.Clear();
                this.animationInProgress = false;
                if (this.pendingItemsForRefresh != null)
                {
                    Collection<ARItem> tempPendingItemsForRefresh = this.pendingItemsForRefresh;
                    this.pendingItemsForRefresh = null;
                    Refresh2D(tempPendingItemsForRefresh);
                }
                else
                {
                    Render2D();
                }
            }
        }

        /// <summary>
        /// Maps a distance to a row top in pixels. Distances from nearDistance2D to farDistance2D
        /// scale so the nearest gets the full height and the farthest 0, then the value is counted
        /// down in rowHeight steps. With height 480, 80 px rows, near 100, far 1100 and no row
        /// reserved, distance 600 gives 240; 240 and 160 exceed 80 and 80 does not, so the result
        /// is Y 160. The call also resets gridRows from the view height.
        /// </summary>
        private int GetYCordinate2D(int lvDistance)
        {
            int yCoordinate = 0;
            int viewHeight = this.viewFinderHeight;
            this.gridRows = viewHeight / this.rowHeight;

            if (ARSettings.DefaultInstanceInternal.SeperateFurthestPOIs && AvoidIsolatingFurthestPOIs == false)
                viewHeight = (this.gridRows - 1) * this.rowHeight;
            else
                viewHeight = this.viewFinderHeight;

            double distanceDelta = this.farDistance2D - this.nearDistance2D;

            int distanceFromNearestPOI = lvDistance - this.nearDistance2D;
            distanceFromNearestPOI = (int)(viewHeight * (1 - ((double)distanceFromNearestPOI / distanceDelta)));

            for (int i = 0; i < gridRows; i++)
            {
                if (distanceFromNearestPOI <= rowHeight)
                {
                    yCoordinate = i * rowHeight;
                    break;
                }

                distanceFromNearestPOI = distanceFromNearestPOI - rowHeight;
            }

            // When a row is reserved at the top, every result moves down one row so that row stays
            // empty.
            if (ARSettings.DefaultInstanceInternal.SeperateFurthestPOIs == true && AvoidIsolatingFurthestPOIs == false)
                return yCoordinate + rowHeight;

            return yCoordinate;
        }

        /// <summary>
        /// Adds a stand-alone POI to the AR view and skips items with a negative YBand. Without a
        /// control to reuse, a new one is built with smaller text in the upper three bands, a tap
        /// handler and hidden visibility until Render2D shows it; a reused control takes the new
        /// item. The adds run in order, and an ArgumentException from a duplicate stops the
        /// sequence at that step and is swallowed.
        /// </summary>
        private void AddLVItem(POIItem lvItem, POIItemControl lvControl)
        {
            if (lvItem.YBand < 0)
            {
                return;
            }

            if (lvControl == null)
            {
                lvControl = new POIItemControl(lvItem);
                if (lvControl.Item.YBand == fourthYBandValue || lvControl.Item.YBand == fifthYBandValue || lvControl.Item.YBand == topYBandValue)
                {
                    lvControl.title.FontSize = 18;
                    lvControl.distance.FontSize = 18;
                }
                lvControl.Tap += new EventHandler<GestureEventArgs>(lvControl_Tap);
                lvControl.SetValue(Canvas.ZIndexProperty, 3);
                lvControl.Visibility = Visibility.Collapsed;
            }
            else
            {
                lvControl.Item = lvItem;
            }

            try
            {
                lvPoints.Add(lvItem.Id, lvItem.WorldLocation);
                this.Children.Add(lvControl);
                this.lvControls.Add(lvItem.Id, lvControl);
            }
            catch (System.ArgumentException)
            {
            }

        }

        /// <summary>
        /// Cluster version of AddLVItem. The entry is keyed by cluster id at the cluster's MKPoint,
        /// and an old control is reused by giving it the new cluster as its Source.
        /// </summary>
        private void AddLVCluster(ARClusterItem lvCluster, ARClusterControl lvClusterControl)
        {
            if (lvClusterControl == null)
            {
                lvClusterControl = new ARClusterControl(lvCluster);
                lvClusterControl.Tap += new EventHandler<GestureEventArgs>(LVClusterControl_Tap);
                lvClusterControl.SetValue(Canvas.ZIndexProperty, 3);
                lvClusterControl.Visibility = Visibility.Collapsed;
            }
            else
            {
                lvClusterControl.Source = lvCluster;
            }

            try
            {
                lvPoints.Add(lvCluster.Id, lvCluster.MKPoint);
                Children.Add(lvClusterControl);
                this.lvClusterControls.Add(lvCluster.Id, lvClusterControl);
            }
            catch (System.ArgumentException)
            {
            }
        }

        /*
         * Input items are given in ascending order of YBands (topmost label first, going down)
         * i.e) earlier bands are reserved for closest POIs.
         * Closest POIs are prioritized for layout 2D implementation. If there is no space for POIs.
         * the extra POIs are clustered.
         */

        public void PoiDeoverlapHorizontallyOrMoveUpOrGroup(Collection<ARItem> arItems)
        {
            // Records the ids placed in the first pass, so the occlusion pass adds only the
            // remaining items.
            Dictionary<string, bool> populatedPOIs = new Dictionary<string, bool>();

            // One collection per band index. gridRows must cover all six indices here, which
            // UpdateYBandUsingMeanDistance ensures by setting it to numberOfBands.
            Collection<POIItem>[] bands = new Collection<POIItem>[gridRows];
            for (int i = 0; i < gridRows; i++)
            {
                bands[i] = new Collection<POIItem>();
            }

            // The foreach casts each ARItem to POIItem, so every item must be a POIItem.
            foreach (POIItem arItem in arItems)
            {
                if (arItem.IsOccluded)
                    continue;

                int bandInd = MatchYBandValueToBandIndex(arItem.YBand);
                if (bandInd != -1)
                {
                    try
                    {
                        bands[bandInd].Add(arItem);
                        populatedPOIs.Add(arItem.Id, true);
                    }
                    catch
                    {
                    }
                }
            }

            // The first pass lays out only non-occluded POIs, so they get their places before any
            // occluded one is considered.
            LayoutPOIs(bands, false);

            // With occlusion data, occluded POIs join the bands left after the first pass, and a
            // second pass runs. In that pass a non-occluded POI is not moved itself; an
            // overlapping left neighbour is pushed up instead.
            if (UseOcclusionLayout)
            {
                foreach (POIItem arItem in arItems)
                {
                    if (arItem.IsOccluded && !populatedPOIs.ContainsKey(arItem.Id))
                    {
                        int bandInd = MatchYBandValueToBandIndex(arItem.YBand);
                        if (bandInd != -1)
                        {
                            bands[bandInd].Add(arItem);
                        }
                    }
                }
                LayoutPOIs(bands, true);
            }
        }

        /// <summary>
        /// Inverse of MatchBandIndexToYBandValue. A Y outside the six band values, such as 0, gives
        /// -1, and the item stays out of the layout.
        /// </summary>
        private int MatchYBandValueToBandIndex (int yBand)
        {
            switch (yBand)
            {
                case bottomYBandValue:
                    return bottomBandIndex;

                case secondYBandValue:
                    return secondBandIndex;

                case thirdYBandValue:
                    return thirdBandIndex;

                case fourthYBandValue:
                    return fourthBandIndex;

                case fifthYBandValue:
                    return fifthBandIndex;

                case topYBandValue:
                    return topBandIndex;
            }
            return -1;

        }

        /// <summary>
        /// Band index to TranslateY. An index outside 0 to 5 gives -1.
        /// </summary>
        private int MatchBandIndexToYBandValue(int bandIndex)
        {
            switch (bandIndex)
            {
                case bottomBandIndex:
                    return bottomYBandValue;

                case secondBandIndex:
                    return secondYBandValue;

                case thirdBandIndex:
                    return thirdYBandValue;

                case fourthBandIndex:
                    return fourthYBandValue;

                case fifthBandIndex:
                    return fifthYBandValue;

                case topBandIndex:
                    return topYBandValue;
            }
            return -1;

        }

        /// <summary>
        /// Moves one band up, for example from 356 to 288. The top band has nothing above it and
        /// gives -1, and AddLVItem later skips items with a negative YBand.
        /// </summary>
        private int GetNextUpperYBandValue(int yBand)
        {
            switch (yBand)
            {
                case bottomYBandValue:
                    return secondYBandValue;

                case secondYBandValue:
                    return thirdYBandValue;

                case thirdYBandValue:
                    return fourthYBandValue;

                case fourthYBandValue:
                    return fifthYBandValue;

                case fifthYBandValue:
                    return topYBandValue;
            }
            return -1;
        }

        /// <summary>
        /// Resolves overlaps band by band from the bottom (gridRows - 1) to the top (0), so POIs
        /// pushed up from a band are handled when the loop reaches the band above. Within a band
        /// sorted by azimuth, each POI shifts away from one neighbour if the gap on its other side
        /// can absorb the overlap. Otherwise one of the overlapping POIs is merged, pushed up a
        /// band or hidden, and the farther one tends to be displaced. Clusters in each processed
        /// band are then trimmed to the cluster cap.
        /// </summary>
        private void LayoutPOIs(Collection<POIItem>[] bands, bool skipNonOccluded)
        {
            for (int bandInd = gridRows - 1; bandInd >= 0; bandInd--)
            {
                Collection<POIItem> band = bands[bandInd];
                // A band with zero or one POI has nothing to overlap.
                if (band.Count <= 1)
                {
                    continue;
                }

                SortPOIbyAngle(band);
                int poiIndx = 0, leftIndx, rightIndx;

                // poiIndx advances only when the current POI stays. After a removal, the indices
                // are looked up again on the shrunken band, and the loop ends once one POI
                // remains.
                while ((poiIndx < band.Count) && (band.Count > 1))
                {
                    POIItem tempPoi = band[poiIndx];
                    float leftOverlap, rightOverlap;
                    DetermineOverlaps(bandInd, band, poiIndx, out leftIndx, out rightIndx, out leftOverlap, out rightOverlap);

                    // A margin is free room: a left overlap of -8 means 8 degrees of gap on the
                    // left.
                    float leftMargin = -leftOverlap;
                    float rightMargin = -rightOverlap;

                    // Occlusion pass: a non-occluded POI keeps its place, and a left neighbour
                    // that overlaps it is pushed up or hidden with no merge partner.
                    if (skipNonOccluded && !tempPoi.IsOccluded)
                    {
                        if (leftOverlap > 0)
                        {
                            RemovePOIFromBand(bands, bandInd, leftIndx, -1);
                            /* dont update poiIndx as item at poiIndx is going to be deleted */
                        }
                        else
                        {
                            poiIndx++;
                        }
                    }
                    else if ((rightOverlap > 0) && ((leftMargin > rightOverlap)))
                    {
                        MovePOIHorizontally(tempPoi, -rightOverlap);
                        poiIndx++;
                    }
                    else if ((leftOverlap > 0) && rightMargin > leftOverlap)
                    {
                        MovePOIHorizontally(tempPoi, leftOverlap);
                        poiIndx++;
                    }
                    else if (leftOverlap > 0)
                    {
                        int tempPoiIndxDist = band[poiIndx].Distance;
                        int leftPoiIndxDist = band[leftIndx].Distance;
                        int rightPoiIndxDist = band[rightIndx].Distance;
                        if ((bandInd > 0) && (leftPoiIndxDist > tempPoiIndxDist) && (leftPoiIndxDist > rightPoiIndxDist)
                            && (!skipNonOccluded || band[leftIndx].IsOccluded))
                        {
                            RemovePOIFromBand(bands, bandInd, leftIndx, poiIndx);
                        }
                        else if ((bandInd > 0) && (rightIndx !=0) && (rightPoiIndxDist > tempPoiIndxDist) && (rightPoiIndxDist > leftPoiIndxDist)
                            && (!skipNonOccluded || band[rightIndx].IsOccluded))
                        {
                            RemovePOIFromBand(bands, bandInd, rightIndx, -1);
                        }
                        else if ((bandInd > 0) && (leftPoiIndxDist == rightPoiIndxDist) && (leftPoiIndxDist > tempPoiIndxDist))
                        {
                            if (!skipNonOccluded || band[leftIndx].IsOccluded)
                                RemovePOIFromBand(bands, bandInd, leftIndx, poiIndx);
                            else if ((rightIndx != 0) && (!skipNonOccluded || band[rightIndx].IsOccluded))
                            {
                                RemovePOIFromBand(bands, bandInd, rightIndx, -1);
                            }
                            else
                            {
                                RemovePOIFromBand(bands, bandInd, poiIndx, leftIndx);
                            }
                        }
                        else
                        {
                            RemovePOIFromBand(bands, bandInd, poiIndx, leftIndx);
                        }
                    }
                    else
                    {
                        // Only the right side overlaps and shifting is not possible. It is left
                        // for the right neighbour's own turn, where it shows up as a left overlap.
                        poiIndx++;
                    }
                }
                int bandYBandValue = MatchBandIndexToYBandValue(bandInd);
                // Clusters in this band keep their 14 nearest members. Each extra member is
                // detached, given the band above and added to it before that band is processed;
                // from the top band it gets -1 and drops out of the layout.
                foreach (string id in lvClusters.Keys)
                {
                    if (MatchYBandValueToBandIndex(lvClusters[id].YBand) == bandInd)
                    {
                        Collection<POIItem> poiItems = lvClusters[id].POIItems;
                        this.SortPOIbyDistance(poiItems);
                        while (poiItems.Count > maxPOIsAllowedInACluster)
                        {
                            POIItem tempPoi = poiItems[poiItems.Count - 1];
                            tempPoi.YBand = GetNextUpperYBandValue(lvClusters[id].YBand);
                            tempPoi.ClusterId = String.Empty;
                            int tempBandIndx = MatchYBandValueToBandIndex(tempPoi.YBand);
                            if (tempBandIndx != -1)
                            {
                                bands[tempBandIndx].Add(tempPoi);
                            }
                            poiItems.RemoveAt(poiItems.Count - 1);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Finds the circular neighbours of a POI in an azimuth-sorted band, where the first POI's
        /// left is the last and the last POI's right is the first. It returns how many degrees each
        /// neighbour's box reaches into the current box, with positive meaning overlap. With two
        /// POIs, both neighbours are the same POI.
        /// </summary>
        private void DetermineOverlaps(int bandIndx, Collection<POIItem> band, int curIndx, out int leftIndx, out int rightIndx, out float leftOverlap, out float rightOverlap)
        {
            int maxIndex = band.Count - 1;
            leftIndx = curIndx - 1;
            if (leftIndx < 0)
            {
                leftIndx = maxIndex;
            }
            rightIndx = curIndx + 1;
            if (rightIndx > maxIndex)
            {
                rightIndx = 0;
            }

            /*calculate left POI overlap to determine if need to move/remove poi*/
            float azimuth = band[curIndx].Azimuth;
            float tempPoiStartPoint = azimuth - (((float)(this.poiWidthAngle[bandIndx] / 2)));
            float tempPoiEndPoint = azimuth + (((float)(this.poiWidthAngle[bandIndx] / 2)));
            azimuth = band[leftIndx].Azimuth;
            float leftPoiEndPoint = azimuth + (((float)(this.poiWidthAngle[bandIndx] / 2)));
            // Wrap-around: in a band at 5 and 355 with width 23, the POI at 5 sees its left
            // neighbour end at 366 - 360 = 6 against its own start at -6, an overlap of 12.
            if (curIndx == 0)
            {
                leftPoiEndPoint = leftPoiEndPoint - 360;
            }
            azimuth = band[rightIndx].Azimuth;
            float rightPoiStartPoint = azimuth - ((this.poiWidthAngle[bandIndx] / 2));
            if (curIndx == band.Count - 1)
            {
                rightPoiStartPoint = rightPoiStartPoint + 360;
            }
            leftOverlap = leftPoiEndPoint - tempPoiStartPoint;
            rightOverlap = tempPoiEndPoint - rightPoiStartPoint;
        }

        /// <summary>
        /// Shifts a POI's azimuth. When the POI stands for a cluster in the band, the cluster's
        /// angle and world point follow it, so the cluster control is drawn where the POI now is.
        /// </summary>
        private void MovePOIHorizontally(POIItem poi, float angle)
        {
            poi.MovePOIHorizontally(angle);
            if (lvClusters.ContainsKey(poi.ClusterId))
            {
                ARClusterItem cluster = lvClusters[poi.ClusterId];
                cluster.AngleWithNorth = poi.Azimuth;
                cluster.MKPoint = poi.WorldLocation;
            }
        }

        /// <summary>
        /// Takes the POI at poiIndx out of a band and decides where it goes. It joins the cluster
        /// of the POI at poiMrgIndx when merging is allowed, is hidden when already in the top band
        /// (index 0), and otherwise moves up one band. A partner index of -1 rules out merging.
        /// </summary>
        private void RemovePOIFromBand(Collection<POIItem>[] bands, int bandIndx, int poiIndx, int poiMrgIndx)
        {
            /* There are few parameters to be checked before merging 2 POIs into a cluster
             * Avoid POIs cannot be merged into a cluster with other POIs
             * If one POI is occluded and other is not, they cannot be merged, because then we will have occluded POIs inside a non occluded cluster
             * Avoid Clusters in the lower bands, so dont merge POIs which need to go into them
             * In the new Occlusion layout, dont merge two non occluded POIs
             */

            Collection<POIItem> tempBand = bands[bandIndx];
            POIItem tempPoi = tempBand[poiIndx];
            POIItem tempPoi1 = null;
            if (poiMrgIndx != -1)
            {
                tempPoi1 = tempBand[poiMrgIndx];
                if (tempPoi.AvoidGrouping || tempPoi1.AvoidGrouping)
                    tempPoi1 = null;
                else if (tempPoi.IsOccluded != tempPoi1.IsOccluded)
                    tempPoi1 = null;
                else if (bandIndx >= thirdBandIndex)
                    tempPoi1 = null;
                else if (UseOcclusionLayout && tempPoi.IsOccluded == false)
                    tempPoi1 = null;
            }
            // When the last POI merges with the first, which is a wrap-around pair, the roles
            // swap: the first joins the last one's cluster and is the one removed, so the last
            // stays in place.
            if (tempPoi1 != null)
            {
                if ((poiIndx == (tempBand.Count - 1)) && (poiMrgIndx == 0))
                {
                    MergePOIIntoGroup(tempBand[poiMrgIndx], tempPoi);                    
                }
                else
                {
                    MergePOIIntoGroup(tempPoi, tempBand[poiMrgIndx]);
                }
            }
            else if (bandIndx == 0)
            {
                string tempId = tempPoi.ClusterId;
                if (lvClusters.ContainsKey(tempId))
                {
                    foreach (POIItem arItem in lvClusters[tempId].POIItems)
                    {
                        arItem.ClusterId = "hidePOI";
                    }
                    lvClusters.Remove(tempId);
                }
                else
                {
                    tempPoi.ClusterId = "hidePOI";
                }
            }
            else
            {
                // Pushing up also moves the POI's cluster, if it has one, to the new band, so
                // trimming and rendering use the new Y.
                tempPoi.YBand = GetNextUpperYBandValue(tempPoi.YBand);

                if(lvClusters.ContainsKey(tempPoi.ClusterId))
                {
                    lvClusters[tempPoi.ClusterId].YBand = tempPoi.YBand;
                }

                bands[bandIndx - 1].Add(tempPoi);
            }
            // Removes the POI that left the band: the first one in the wrap-around merge,
            // otherwise the one at poiIndx.
            if ((tempPoi1 != null) && (poiIndx == (tempBand.Count - 1)) && (poiMrgIndx == 0))
            {
                tempBand.RemoveAt(poiMrgIndx);
            }
            else
            {
                tempBand.RemoveAt(poiIndx);
            }

        }


        /// <summary>
        /// Puts poi, and everything already clustered with it, into parent's cluster. When parent
        /// is not in a cluster yet, one is created from parent's angle, position, distance and
        /// band. A cluster that poi belonged to is emptied into the target and removed, so every
        /// moved member ends up with parent's ClusterId.
        /// </summary>
        private void MergePOIIntoGroup(POIItem poi, POIItem parent)
        {
            ARClusterItem cluster;
            if (lvClusters.ContainsKey(parent.ClusterId))
            {
                cluster = lvClusters[parent.ClusterId];

            }
            else
            {
                cluster = new ARClusterItem();
                cluster.AngleWithNorth = parent.Azimuth;
                cluster.GeoLocation = parent.GeoLocation;
                cluster.Distance = parent.Distance;
                cluster.YBand = parent.YBand;
                cluster.MKPoint = parent.WorldLocation;
                parent.ClusterId = cluster.Id;
                cluster.AddItem(parent);
                lvClusters.Add(cluster.Id, cluster);
            }

            if (lvClusters.ContainsKey(poi.ClusterId))
            {
                ARClusterItem mergeCluster = lvClusters[poi.ClusterId];
                foreach (POIItem mergePoi in mergeCluster.POIItems)
                {
                    mergePoi.ClusterId = parent.ClusterId;
                    /* adding poiItems of mergeCluster to cluster, using AddItem method to recalculate MKPoint*/
                    cluster.AddItem(mergePoi);
                }
                lvClusters.Remove(mergeCluster.Id);
            }
            else
            {
                poi.ClusterId = parent.ClusterId;
                cluster.AddItem(poi);
            }
        }

        /// <summary>
        /// Reads the occlusion setting again and renders once with IsOcclusionTransition set, so
        /// the visibility changes of that pass go through the occlusion path.
        /// </summary>
        private void PerformOcclusionTransition()
        {
            this.OcclusionFeatureEnabled = ARSettings.DefaultInstance.OcclusionFeatureEnabled;
            this.IsOcclusionTransition = true;
            this.Render2D();
        }

        /// <summary>
        /// Rebuilds the whole AR layout from a new item set, or parks the set while an animation
        /// runs. Members of current clusters first get POI controls at the cluster's transform, the
        /// canvas is reset to just the map, and bands and clusters are recomputed. Controls are
        /// reused by id where possible, markers and a bounding box centred on the user are built,
        /// and a render starts.
        /// </summary>
        private void Refresh2D(Collection<ARItem> arItems)
        {
            if (this.animationInProgress)
            {
                this.pendingItemsForRefresh = arItems;
                return;
            }

            // A null set counts as empty: old markers are removed and the canvas keeps only the
            // map container.
            arItems = arItems ?? new Collection<ARItem>();
            this.mapManager.RemoveOldMarkers(arItems);
            /*
             * When for an POI item it's control in a cluster is not present, that means this is an older item,
             * the ui element should be resused if the POI is being added to a cluster again.
             * So, the opacity and the Transform of this old control has to be taken and again applied to the
             * previous control before adding it again to the cluster.
             */

            foreach (POIItem arItem in arItems)
            {
                String id = arItem.ClusterId;
                // A POI whose old cluster control still exists gets a visible control at that
                // cluster's transform, so it appears to come out of the cluster once Render2D
                // animates it. These controls land in lvControls and are reused below through
                // oldControls.
                if (lvClusterControls.ContainsKey(id))
                {
                    ARClusterControl control = lvClusterControls[id];

                    CompositeTransform controlTransform = control.RenderTransform as CompositeTransform;
                    if (controlTransform != null)
                    {
                        this.AddLVItem(arItem, null);
                        POIItemControl itemControl = this.lvControls[arItem.Id];
                        itemControl.Visibility = Visibility.Visible;
                        itemControl.RenderTransform = this.Copy(controlTransform);
                    }
                }
            }
            // Every child except the map container is taken off the canvas, and AddLVItem and
            // AddLVCluster put the current controls back. The map sits at Z -1, beneath POI
            // controls at Z 3.
            this.Children.Clear();
            this.Children.Add(this.mapContainer);
            Canvas.SetTop(this.mapContainer, 0);
            Canvas.SetLeft(this.mapContainer, 0);
            Canvas.SetZIndex(this.mapContainer, -1);
            if (arItems == null || arItems.Count == 0)
            {
                return;
            }
            this.lvPoints.Clear();
            this.lvClusters.Clear();
            this.transitionControls.Clear();

            // Old POI controls are kept aside so items with the same id reuse them. Cluster
            // controls are matched through any member POI id, and the first cluster seen for an id
            // wins.
            Dictionary<string, POIItemControl> oldControls = this.lvControls;
            this.lvControls = new Dictionary<string, POIItemControl>();
            Dictionary<String, ARClusterControl> poiArClusterControlMapping = new Dictionary<String, ARClusterControl>();
            foreach (ARClusterControl arCluster in this.lvClusterControls.Values)
            {
                foreach (POIItem poi in arCluster.Source.POIItems)
                {
                    if (!poiArClusterControlMapping.ContainsKey(poi.Id))
                    {
                        poiArClusterControlMapping.Add(poi.Id, arCluster);
                    }
                }
            }
            this.lvClusterControls.Clear();
            this.clusterPOIItemControls.Clear();
            this.clusterPOICordinates.Clear();
            this.spokes.Clear();
            this.clusterViewEnabled = false;
            this.clusterAnimInProgress = false;

            // ClusterId is cleared for every item before layout. Afterwards it tells whether the
            // item is shown alone (empty), inside a cluster, or hidden ("hidePOI").
            foreach (POIItem arItem in arItems)
            {
                arItem.ClusterId = String.Empty;
            }
            // The first item's AvoidGrouping applies to the whole set and is read by
            // GetYCordinate2D. UpdateYBandUsingMeanDistance needs at least one item for its
            // division and for items[0], which the empty check above guarantees.
            AvoidIsolatingFurthestPOIs = arItems[0].AvoidGrouping;
            /* Set arItems YBand values here */
            this.UpdateYBandUsingMeanDistance(arItems);
            this.PoiDeoverlapHorizontallyOrMoveUpOrGroup(arItems);

            // The box starts as a single point at the user's location and grows to include every
            // stand-alone POI and every cluster member.
            this.boundingBoxLeft = this.boundingBoxRight = this.arEngine.Location.Longitude;
            this.boundingBoxTop = this.boundingBoxBottom = this.arEngine.Location.Latitude;

            foreach (POIItem arItem in arItems)
            {
                if (String.IsNullOrEmpty(arItem.ClusterId))
                {
                    POIItemControl control = null;
                    if (oldControls.ContainsKey(arItem.Id))
                    {
                        control = oldControls[arItem.Id];
                    }
                    this.AddLVItem(arItem, control);

                    /* finding bounding box for this layout */
                    this.boundingBoxLeft = (arItem.GeoLocation.Longitude < boundingBoxLeft) ? arItem.GeoLocation.Longitude : boundingBoxLeft;
                    this.boundingBoxTop = (arItem.GeoLocation.Latitude > boundingBoxTop) ? arItem.GeoLocation.Latitude : boundingBoxTop;
                    this.boundingBoxRight = (arItem.GeoLocation.Longitude > boundingBoxRight) ? arItem.GeoLocation.Longitude : boundingBoxRight;
                    this.boundingBoxBottom = (arItem.GeoLocation.Latitude < boundingBoxBottom) ? arItem.GeoLocation.Latitude : boundingBoxBottom;

                    // A marker is added only for items whose control made it into lvControls.
                    if (this.lvControls.ContainsKey(arItem.Id))
                        mapManager.AddMarker(arItem);
                }
            }

            // A new cluster reuses the old cluster control that held any of its members. That
            // control's members are then removed from the mapping, so no other new cluster can
            // take the same control.
            foreach (String key in lvClusters.Keys)
            {
                ARClusterItem cluster = lvClusters[key];
                ARClusterControl control = null;
                foreach (POIItem poiItem in cluster.POIItems)
                {
                    String id = poiItem.Id;
                    if (poiArClusterControlMapping.ContainsKey(id))
                    {
                        control = poiArClusterControlMapping[id];
                        foreach (POIItem tempPoiItem in control.Source.POIItems)
                        {
                            poiArClusterControlMapping.Remove(tempPoiItem.Id);
                        }
                        break;
                    }
                }

                foreach (POIItem poiItem in cluster.POIItems)
                {
                    /* finding bounding box for this layout */
                    this.boundingBoxLeft = (poiItem.GeoLocation.Longitude < boundingBoxLeft) ? poiItem.GeoLocation.Longitude : boundingBoxLeft;
                    this.boundingBoxTop = (poiItem.GeoLocation.Latitude > boundingBoxTop) ? poiItem.GeoLocation.Latitude : boundingBoxTop;
                    this.boundingBoxRight = (poiItem.GeoLocation.Longitude > boundingBoxRight) ? poiItem.GeoLocation.Longitude : boundingBoxRight;
                    this.boundingBoxBottom = (poiItem.GeoLocation.Latitude < boundingBoxBottom) ? poiItem.GeoLocation.Latitude : boundingBoxBottom;

                    mapManager.AddMarker(poiItem);
                }
                this.AddLVCluster(cluster, control);
            }
            
            OcclusionFeatureEnabled = ARSettings.DefaultInstance.OcclusionFeatureEnabled;

            this.isFirstRenderingOfLayout = true;

            // The box is widened to be symmetric about the user. With the user at longitude 10, a
            // left edge of 9 and a right edge of 10.5, the left width 1 exceeds the right width
            // 0.5, so the right edge moves to 11. Edges are clamped to plus or minus 180 longitude
            // and plus or minus 90 latitude.
            double boundingBoxLeftWidth = arEngine.Location.Longitude - boundingBoxLeft;
            double boundingBoxRightWidth = boundingBoxRight - arEngine.Location.Longitude;
            if (boundingBoxLeftWidth > boundingBoxRightWidth)
            {
                boundingBoxRight += boundingBoxLeftWidth - boundingBoxRightWidth;
                boundingBoxRight = (boundingBoxRight > 180) ? 180 : boundingBoxRight;
            }
            else
            {
                boundingBoxLeft -= boundingBoxRightWidth - boundingBoxLeftWidth;
                boundingBoxLeft = (boundingBoxLeft < -180) ? -180 : boundingBoxLeft;
            }

            double boundingBoxTopWidth = boundingBoxTop - arEngine.Location.Latitude;
            double boundingBoxBottomWidth = arEngine.Location.Latitude - boundingBoxBottom;

            if (boundingBoxTopWidth > boundingBoxBottomWidth)
            {
                boundingBoxBottom -= boundingBoxTopWidth - boundingBoxBottomWidth;
                boundingBoxBottom = (boundingBoxBottom < -90) ? -90 : boundingBoxBottom;
            }
            else
            {
                boundingBoxTop += boundingBoxBottomWidth - boundingBoxTopWidth;
                boundingBoxTop = (boundingBoxTop > 90) ? 90 : boundingBoxTop;
            }

            // The handler removes itself after one view change, so this subscription acts once
            // after the map moves to the box.
            mapContainer.map.ViewChanged += new EventHandler<MapViewChangedEventArgs>(map_ViewChanged);
            mapManager.SetBoundingBox(new LocationRectangle(boundingBoxTop, boundingBoxLeft, boundingBoxBottom, boundingBoxRight), MapAnimationKind.None);
            // Transition controls for cluster members are created now, so they exist before any
            // switch to map view.
            AddTransitionControls();
            ApplyBadge();
            this.Render2D();
        }

        /// <summary>
        /// Use this method to enable the favorite badge on the favorites
        /// </summary>
        public void ApplyBadge()
        {
            // Badges are on when the id is in FavPOIIds or the whole category is favourite, and
            // off otherwise. They apply to stand-alone controls and, while a cluster is expanded,
            // to its member controls. Nothing changes when FavPOIIds is null, even if
            // IsFavoriteCategory is set.
            if (FavPOIIds == null)
            {
                return;
            }
            foreach (string key in lvControls.Keys)
            {
                if (FavPOIIds.ContainsKey(key) || IsFavoriteCategory)
                {
                    lvControls[key].HighLightBadge(true);
                }
                else
                {
                    lvControls[key].HighLightBadge(false);
                }
            }
            if (this.IsClusterExpanded)
            {
                foreach (string key in this.clusterPOIItemControls.Keys)
                {
                    if (FavPOIIds.ContainsKey(key) || IsFavoriteCategory)
                    {
                        this.clusterPOIItemControls[key].HighLightBadge(true);
                    }
                    else
                    {
                        clusterPOIItemControls[key].HighLightBadge(false);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the Content Type Badge on the selected control
        /// </summary>
        public void ShowBadgeToSelectedControl()
        {
            // Requires a selected control. Empty-area taps and cluster collapse set
            // lastTappedControl to null.
            lastTappedControl.HighLightBadge(true);
        }

        /// <summary>
        /// Hides the Content Type Badge on the selected control
        /// </summary>
        public void HideBadgeFromSelectedControl()
        {
            // Same precondition as ShowBadgeToSelectedControl.
            lastTappedControl.HighLightBadge(false);
        }

        /// <summary>
        /// Gives each POI inside any cluster its transition control, which is added to the canvas
        /// only during a transition.
        /// </summary>
        private void AddTransitionControls()
        {
            foreach (KeyValuePair<String, ARClusterItem> tuple in lvClusters)
            {
                foreach (POIItem item in tuple.Value.POIItems)
                {
                    this.addTransitionControl(item);
                }
            }
        }

        /// <summary>
        /// Sorts a collection of POIs by distance in increasing order
        /// </summary>
        /// <param name="collection">Collection to be sorted</param>
        public void SortPOIbyDistance(Collection<POIItem> collection)
        {
            // In-place swap sort: pass i brings the nearest remaining POI to position i, swapping
            // whenever a closer one is found. It takes quadratic time and does not keep the order
            // of equal distances. For example, 30, 10, 20 becomes 10, 30, 20 and then 10, 20, 30.
            for (int i = 0; i < collection.Count; i++)
            {
                int tempDistance = collection[i].Distance;
                for (int j = i + 1; j < collection.Count; j++)
                {
                    int tempDistanceJ = collection[j].Distance;
                    if (tempDistanceJ < tempDistance)
                    {
                        POIItem tempPOI = collection[i];
                        collection[i] = collection[j];
                        collection[j] = tempPOI;
                        tempDistance = tempDistanceJ;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts a collection of POIs by azimuth in increasing order
        /// </summary>
        /// <param name="collection">Collection to be sorted</param>
        public void SortPOIbyAngle(Collection<POIItem> collection)
        {
            // The same swap sort on azimuth. DetermineOverlaps relies on this order to find each
            // POI's neighbours.
            for (int i = 0; i < collection.Count; i++)
            {
                double tempAngle = collection[i].Azimuth;
                for (int j = i + 1; j < collection.Count; j++)
                {
                    double tempAngleJ = collection[j].Azimuth;
                    if (tempAngleJ < tempAngle)
                    {
                        POIItem tempPOI = collection[i];
                        collection[i] = collection[j];
                        collection[j] = tempPOI;
                        tempAngle = tempAngleJ;
                    }
                }
            }
        }

        private double GetYCoordinate(ARItem lvItem)
        {
            return GetYCordinate2D(lvItem.Distance);
        }

        /// <summary>
        /// A new transform with the same scale and translation. Rotation, skew and centre are not
        /// copied.
        /// </summary>
        private CompositeTransform Copy(CompositeTransform existingTransform)
        {
            return new CompositeTransform
            {
                ScaleX = existingTransform.ScaleX,
                ScaleY = existingTransform.ScaleY,
                TranslateX = existingTransform.TranslateX,
                TranslateY = existingTransform.TranslateY
            };
        }

        /// <summary>
        /// Sets nearDistance2D and farDistance2D to the span of the engine's items, then gives each
        /// item the grid-row Y from GetYCordinate2D. With no items, near stays at farDistClipping
        /// and far stays at 0.
        /// </summary>
        private void UpdateDistance()
        {
            this.farDistance2D = 0;
            this.nearDistance2D = (int)farDistClipping;
            foreach (POIItem temp in arEngine.ARItems)
            {
                int tempDist = temp.Distance;
                if (tempDist > this.farDistance2D)
                {
                    this.farDistance2D = tempDist;
                }
                if (tempDist < this.nearDistance2D)
                {
                    this.nearDistance2D = tempDist;
                }
            }

            foreach (POIItem temp in arEngine.ARItems)
            {
                temp.YBand = (int)GetYCoordinate(temp);
            }
        }

        private void UpdateDistanceWithIsolatedFurthestPOIs()
        {
            this.farDistance2D = 0;
            this.nearDistance2D = (int)farDistClipping;

            ARItem tempItem;
            int j;

            //insertion sort
            for (int i = 1; i < this.arEngine.ARItems.Count; i++)
            {
                tempItem = this.arEngine.ARItems[i];
                for (j = i - 1; j >= 0 && tempItem.Distance < this.arEngine.ARItems[j].Distance; j--)
                {
                    this.arEngine.ARItems[j + 1] = this.arEngine.ARItems[j];
                }
                this.arEngine.ARItems[j + 1] = tempItem;
            }

            // Only the nearest 80 percent, using fourthBandScaleFactor as the fraction, set the
            // distance range and get grid-row Ys; the rest get YBand 0. With 10 items, indxTill is
            // 8, so items 0 to 7 span near to far and items 8 and 9 get 0. At least one item
            // always counts as near.
            int indxTill = (int)(this.arEngine.ARItems.Count * fourthBandScaleFactor);
            int start = indxTill > 1 ? indxTill : 1;

            nearDistance2D = this.arEngine.ARItems[0].Distance;
            farDistance2D = this.arEngine.ARItems[start - 1].Distance;

            for (int i = 0; i < start; i++)
            {
                this.arEngine.ARItems[i].YBand = (int)this.GetYCoordinate(this.arEngine.ARItems[i]);
            }

            for (int i = start; i < this.arEngine.ARItems.Count; i++)
            {
                this.arEngine.ARItems[i].YBand = 0;
            }
        }

        /// <summary>
        /// Assigns each item one of the six band Ys by how far it lies beyond the nearest item. The
        /// cut-offs are quarters of 110 percent of the mean distance minus the nearest, and the
        /// fifth band reaches halfway from that value to the full spread. With 100, 200, 300 and
        /// 1000: 440 - 100 = 340 gives cut-offs 85, 170, 255 and 340, with (340 + 900) / 2 = 620
        /// for the fifth. Offsets 0, 100, 200 and 900 then give bottom, second, third and top.
        /// </summary>
        private void UpdateYBandUsingMeanDistance(Collection<ARItem> arItems)
        {
            // Also resets gridRows to 6, so the layout allocates one collection per band.
            gridRows = numberOfBands;
            List<ARItem> items = new List<ARItem>(arItems);
            items.Sort((x, y) =>
            {
                return x.Distance.CompareTo(y.Distance);
            });
            int meanDistance = 0;
            foreach (POIItem temp in items)
            {
                meanDistance += temp.Distance;
            }
            meanDistance = (int)(meanDistance * 1.1 / items.Count);
            int minCalcDistance = meanDistance - items[0].Distance;

            // Dividing the above obtained difference in quarters to obtain the maximum distance for the respective layers
            int bottomBandDistance = (int)(minCalcDistance * 0.25);
            int secondBandDistance = (int)(minCalcDistance * 0.50);
            int thirdBandDistance = (int)(minCalcDistance * 0.75);
            int fourthBandDistance = minCalcDistance;
            // single step difference to the nearest is to retain POIs to second closest to nearest
            int fifthBandDistance = (minCalcDistance + (items[items.Count - 1].Distance - items[0].Distance)) / 2;

            // comparing the distance of POIs from nearest and setting up the YBand accordingly
            for (int i = 0; i < items.Count; i++)
            {
                int distance = items[i].Distance - items[0].Distance;
                if (distance <= bottomBandDistance)
                {
                    items[i].YBand = bottomYBandValue;
                }
                else if (distance <= secondBandDistance)
                {
                    items[i].YBand = secondYBandValue;
                }
                else if (distance <= thirdBandDistance)
                {
                    items[i].YBand = thirdYBandValue;
                }
                else if (distance <= fourthBandDistance)
                {
                    items[i].YBand = fourthYBandValue;
                }
                else if (distance <= fifthBandDistance)
                {
                    items[i].YBand = fifthYBandValue;
                }
                else
                {
                    items[i].YBand = topYBandValue;
                }
            }
        }
        /// <summary>
        /// In map view the tap goes to the map first. An expanded cluster collapses unless it is
        /// animating, and the empty-tap event fires with the tap position in every case.
        /// </summary>
        private void LayoutRootTapHandler(object sender, GestureEventArgs e)
        {
            if (this.currentState == State.inMap)
            {
                this.mapManager.map_Tap(sender, e);
            }
            if (this.clusterViewEnabled && !this.clusterAnimInProgress)
            {
                this.HideClusterPOIs();
            }
            this.TriggerEmptyTap(sender, e.GetPosition(this));
        }

        /// <summary>
        /// Ignored, though still marked handled, while a cluster animation runs. Otherwise it
        /// records the anchor and toggles expansion: a control at TranslateX 300 and 200 wide, at
        /// TranslateY 226, gives 400 - 20 = 380 and 246. Marking the tap handled keeps
        /// OnEmptyAreaTap on the canvas from collapsing the cluster straight away.
        /// </summary>
        private void LVClusterControl_Tap(object sender, GestureEventArgs e)
        {
            if (this.clusterAnimInProgress)
            {
                e.Handled = true;
                return;
            }

            this.attitudeOfClusterOnScreen = this.arEngine.RotationMatrix;
            this.lastClusterControl = (ARClusterControl)sender;
            CompositeTransform controlTransform = (CompositeTransform)this.lastClusterControl.RenderTransform;
            this.lastClusterControlX = controlTransform.TranslateX + (this.lastClusterControl.RenderSize.Width / 2);
            this.lastClusterControlY = controlTransform.TranslateY;

            int offSetX = -20;
            int offSetY = 20;

            this.lastClusterControlX += offSetX;
            this.lastClusterControlY += offSetY;

            if (this.lastClusterControlY < 0)
                this.lastClusterControlY = 0;

            if (this.lastClusterControlY > viewFinderHeight)
                this.lastClusterControlY = viewFinderHeight;

            if (this.clusterViewEnabled)
            {
                this.HideClusterPOIs();
            }
            else
            {
                this.ShowClusterPOIs();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Resolves a marker id to a control, checking cluster members' transition controls before
        /// stand-alone controls, and raises MapItemOpen. For cluster members the event args are
        /// null.
        /// </summary>
        private void mapManager_MarkerOpened(object sender, string Id)
        {
            POIItem selPoi;
            if (this.transitionControls.ContainsKey(Id))
            {
                selPoi = this.transitionControls[Id].Item;
                this.lastTappedControl = this.transitionControls[Id];
                if (this.mapItemOpen != null)
                    this.mapItemOpen(selPoi, null);
            }
            else if (this.lvControls.ContainsKey(Id))
            {
                selPoi = lvControls[Id].Item;
                this.lastTappedControl = lvControls[Id];
                if (this.mapItemOpen != null)
                    this.mapItemOpen(selPoi, new ItemEventArgs(selPoi, this.lvControls[Id]));
            }
        }

        /// <summary>
        /// Checks stand-alone controls first, then cluster members, and raises MapItemSelect with
        /// the item and its control.
        /// </summary>
        private void mapManager_MarkerTapped(object sender, string Id)
        {
            POIItem selPoi;
            if (this.lvControls.ContainsKey(Id))
            {
                selPoi = this.lvControls[Id].Item;
                if(this.mapItemSelect != null)
                    this.mapItemSelect(selPoi, new ItemEventArgs(selPoi, this.lvControls[Id]));
            }
            else if (this.transitionControls.ContainsKey(Id))
            {
                selPoi = this.transitionControls[Id].Item;
                if (this.mapItemSelect != null)
                    this.mapItemSelect(selPoi, new ItemEventArgs(selPoi, this.transitionControls[Id]));    
            }
        }

        /// <summary>
        /// One-shot handler that unsubscribes itself first. At zoom 3 or below it clamps the zoom
        /// to 3 and recentres on the user with the current heading; otherwise it shows the user's
        /// location on the map.
        /// </summary>
        private void map_ViewChanged(object sender, MapViewChangedEventArgs e)
        {
            (sender as Microsoft.Phone.Maps.Controls.Map).ViewChanged -= new EventHandler<MapViewChangedEventArgs>(map_ViewChanged);
            if (mapContainer.map.ZoomLevel <= 3)
            {
                mapContainer.map.ZoomLevel = 3;
                mapManager.CenterAt(arEngine.Location, MapAnimationKind.None, arEngine.CurrentHeading);
            }
            else
            {
                mapManager.ShowCenterAt(arEngine.Location);
            }
        }

        /// <summary>
        /// Expands the tapped cluster. Every other AR control is hidden, free slots are computed,
        /// and a new 0.8-scale control per member starts at the cluster anchor and animates to its
        /// slot. Spokes are drawn and the nearest member is reported through ClusterTap. Members
        /// beyond the number of free slots get no control.
        /// </summary>
        private void ShowClusterPOIs()
        {
            POIItemControl nearestControl = null;
            // Starts at farDistClipping, so any member at or below it becomes nearest. Ties go to
            // the later member because the comparison is <=.
            int closestItemDistance = (int)this.farDistClipping;
            this.clusterViewEnabled = true;
            foreach (String key in this.lvPoints.Keys)
            {
                if (this.lvControls.ContainsKey(key))
                {
                    this.lvControls[key].Visibility = Visibility.Collapsed;
                }
                else if (this.lvClusterControls.ContainsKey(key) && key != this.lastClusterControl.Source.Id)
                {
                    this.lvClusterControls[key].Visibility = Visibility.Collapsed;
                }
            }
            this.lastClusterControl.ClusterViewEnabled = true;

            this.clusterPOIItemControls.Clear();
            this.UpdateClusterPOIPosition();
            int i = 0;

            foreach (POIItem poiItem in this.lastClusterControl.Source.POIItems)
            {
                String id = poiItem.Id;

                POIItemControl tempControl = new POIItemControl(poiItem);

                ScaleTransform sTransform = new ScaleTransform();
                sTransform.ScaleX = fourthBandScaleFactor;
                sTransform.ScaleY = fourthBandScaleFactor;
                tempControl.RenderTransform = sTransform;

                tempControl.Tap += new EventHandler<GestureEventArgs>(lvControl_Tap);
                if (!this.clusterPOIItemControls.ContainsKey(id))
                {
                    this.clusterPOIItemControls.Add(id, tempControl);
                }
                this.Children.Add(tempControl);
                if (this.FavPOIIds != null && FavPOIIds.ContainsKey(poiItem.Id))
                {
                    tempControl.HighLightBadge(true);
                }
                // Each control starts at the anchor, offset by half the cluster control's size,
                // and AnimateCluster then moves it to its slot.
                Canvas.SetLeft(tempControl, this.lastClusterControlX - (this.lastClusterControl.RenderSize.Width / 2));
                Canvas.SetTop(tempControl, this.lastClusterControlY - (this.lastClusterControl.RenderSize.Height / 2));

                this.AnimateCluster(tempControl, this.clusterPOICordinates[i].X, this.clusterPOICordinates[i].Y);

                if (poiItem.Distance <= closestItemDistance)
                {
                    closestItemDistance = poiItem.Distance;
                    nearestControl = tempControl;
                }

                i++;

                if (i >= this.clusterPOICordinates.Count)
                {
                    break;
                }
            }

            this.ShowSpokes();
            this.lastClusterControl.Visibility = Visibility.Visible;

            // lastTappedControl becomes the nearest member only when ClusterTap has a subscriber.
            if (this.clusterTap != null)
            {
                clusterTap(this, nearestControl);
                lastTappedControl = nearestControl;
            }
        }

        /// <summary>
        /// Draws one black line per member from the anchor. Each line starts at zero length and
        /// grows over the animation duration to the slot centre, which is the slot plus half of
        /// poiWidth and poiHeight. Z index -5 keeps the spokes behind the controls.
        /// </summary>
        private void ShowSpokes()
        {
            this.spokes.Clear();
            double x = this.lastClusterControlX;
            double y = this.lastClusterControlY;

            int i = 0;
            foreach (POIItemControl poiControl in this.clusterPOIItemControls.Values)
            {
                Line spoke = new Line();
                spoke.X1 = spoke.X2 = x;
                spoke.Y1 = spoke.Y2 = y;
                spoke.Stroke = new SolidColorBrush(Colors.Black);
                spoke.StrokeThickness = 3;

                spoke.SetValue(Canvas.ZIndexProperty, -5);
                this.spokes.Add(spoke);
                this.Children.Add(spoke);

                DoubleAnimation x2Animation = new DoubleAnimation();
                DoubleAnimation y2Animation = new DoubleAnimation();
                x2Animation.Duration = this.animationDuration;
                y2Animation.Duration = this.animationDuration;

                Storyboard storyBoard = new Storyboard();
                storyBoard.Duration = this.animationDuration;
                storyBoard.Children.Add(x2Animation);
                storyBoard.Children.Add(y2Animation);

                Storyboard.SetTarget(x2Animation, spoke);
                Storyboard.SetTarget(y2Animation, spoke);
                Storyboard.SetTargetProperty(x2Animation, new PropertyPath("(X2)"));
                Storyboard.SetTargetProperty(y2Animation, new PropertyPath("(Y2)"));

                x2Animation.To = this.clusterPOICordinates[i].X + this.poiWidth / 2;
                y2Animation.To = this.clusterPOICordinates[i].Y + this.poiHeight / 2;
                storyBoard.Begin();

                i++;
                if (i >= this.clusterPOICordinates.Count)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Starts the collapse: members animate back to the anchor, spokes are removed, the
        /// selection is cleared and ClusterTap fires with null. A timer with the animation duration
        /// then runs DisableClusterView to remove the member controls, and clusterAnimInProgress
        /// blocks cluster taps until then.
        /// </summary>
        private void HideClusterPOIs()
        {
            this.clusterAnimInProgress = true;

            foreach (POIItem poiItem in lastClusterControl.Source.POIItems)
            {
                String Id = poiItem.Id;
                POIItemControl poiControl;
                if (this.clusterPOIItemControls.TryGetValue(Id, out poiControl))
                {
                    this.AnimateCluster(poiControl, this.lastClusterControlX - (this.lastClusterControl.RenderSize.Width / 2), this.lastClusterControlY - (this.lastClusterControl.RenderSize.Height / 2));
                }
            }

            this.HideSpokes();
            this.lastTappedControl = null;

            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = this.animationDuration.TimeSpan;
            timer.Tick += new EventHandler(DisableClusterView);
            timer.Start();

            if (clusterTap != null)
            {
                this.clusterTap(this, null);
            }
        }

        /// <summary>
        /// Timer tick. It stops the timer so the tick runs once, removes the member controls,
        /// restores the cluster control and re-enables band rendering, then renders at once.
        /// </summary>
        private void DisableClusterView(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();

            foreach (POIItem poiItem in this.lastClusterControl.Source.POIItems)
            {
                String id = poiItem.Id;
                POIItemControl poiControl;
                if (this.clusterPOIItemControls.TryGetValue(id, out poiControl))
                {
                    this.Children.Remove(poiControl);
                }
            }

            this.lastClusterControl.Visibility = Visibility.Visible;
            this.lastClusterControl.ClusterViewEnabled = false;
            this.clusterAnimInProgress = false;
            this.clusterViewEnabled = false;
            this.Render2D();
        }

        /// <summary>
        /// IndexOf returns -1 for a spoke no longer on the canvas, which is then skipped. The list
        /// is cleared in either case.
        /// </summary>
        private void HideSpokes()
        {
            foreach (Line spoke in this.spokes)
            {
                if (Children.IndexOf(spoke) > 0)
                {
                    this.Children.Remove(spoke);
                }
            }

            this.spokes.Clear();
        }

        /// <summary>
        /// Animates Canvas.Left and Canvas.Top of a control to the given point on its own
        /// storyboard. It is separate from arStoryboard, so it does not set animationInProgress.
        /// </summary>
        private void AnimateCluster(POIItemControl poiControl, double toX, double toY)
        {
            DoubleAnimation leftAnimation = new DoubleAnimation();
            DoubleAnimation topAnimation = new DoubleAnimation();
            leftAnimation.Duration = this.animationDuration;
            topAnimation.Duration = this.animationDuration;

            Storyboard storyBoard = new Storyboard();
            storyBoard.Duration = this.animationDuration;
            storyBoard.Children.Add(leftAnimation);
            storyBoard.Children.Add(topAnimation);

            Storyboard.SetTarget(leftAnimation, poiControl);
            Storyboard.SetTarget(topAnimation, poiControl);
            Storyboard.SetTargetProperty(leftAnimation, new PropertyPath("(Canvas.Left)"));
            Storyboard.SetTargetProperty(topAnimation, new PropertyPath("(Canvas.Top)"));

            leftAnimation.To = toX;
            topAnimation.To = toY;
            storyBoard.Begin();
        }

        /// <summary>
        /// Fills clusterPOICordinates with slots around the cluster on a staggered grid. Ring i,
        /// from 1 to 7, holds points j rows and i - j columns away, with odd rows shifted half a
        /// column, mirrored into all four quadrants. A cell is the 0.8-scaled POI plus 20 px across
        /// and 30 px down, 212 by 78 at default size, so ring 1 gives x ± 212 on the cluster's row
        /// and x ± 106 one row above and below. Filling stops at the member count, and slots are
        /// sorted lowest on screen first.
        /// </summary>
        private void UpdateClusterPOIPosition()
        {
            int xOffSet = 20;
            int yOffSet = 30;

            int scaledWidth = (int)(this.poiWidth * fourthBandScaleFactor);
            int scaledHeight = (int)(this.poiHeight * fourthBandScaleFactor);

            this.xLimit = (int)(this.RenderSize.Width - scaledWidth);
            this.yLimit = (int)(this.RenderSize.Height - scaledHeight);

            this.clusterPOICordinates.Clear();
            CompositeTransform controlTransform = (CompositeTransform)this.lastClusterControl.RenderTransform;
            int x = (int)controlTransform.TranslateX + (int)((this.lastClusterControl.RenderSize.Width - scaledWidth) / 2);
            int y = (int)controlTransform.TranslateY;

            for (int i = 1; i < 8; i++)
            {
                for (int j = 0; j <= i; j++)
                {
                    int yAddend = j * (scaledHeight + yOffSet);
                    int xAddend = (i - j) * (scaledWidth + xOffSet);

                    if (j % 2 == 1)
                    {
                        xAddend += (scaledWidth + xOffSet) / 2;

                    }
                    this.UpdateClusterPOICordinateList(x + xAddend, y + yAddend);

                    if (xAddend != 0)
                    {
                        this.UpdateClusterPOICordinateList(x - xAddend, y + yAddend);
                    }

                    if (yAddend != 0)
                    {
                        this.UpdateClusterPOICordinateList(x + xAddend, y - yAddend);

                        if (xAddend != 0)
                        {
                            this.UpdateClusterPOICordinateList(x - xAddend, y - yAddend);
                        }
                    }
                }
            }
            this.clusterPOICordinates.Sort((POICordinate a, POICordinate b) =>
            {
                return b.Y.CompareTo(a.Y);
            });
        }

        /// <summary>
        /// Accepts a slot only while there are fewer slots than members and the point lies inside
        /// the canvas, leaving room for one scaled control at the right and bottom edges.
        /// </summary>
        private void UpdateClusterPOICordinateList(int x, int y)
        {
            if (this.clusterPOICordinates.Count >= this.lastClusterControl.Source.POIItems.Count)
            {
                return;
            }
            /*Not settings lower limit of y as the header height can be changed
             *So changing the lower limit of y from 50 to 65. For header height of 67*/
            if (x > 0 && x <= this.xLimit && y > 65 && y <= this.yLimit)
            {
                this.clusterPOICordinates.Add(new POICordinate(x, y));
            }
        }

        /// <summary>
        /// Gets the logical view state of CityLens
        /// </summary>
        public State CurrentState
        {
            get
            {
                return this.currentState;
            }
        }

        /// <summary>
        /// Initializes a new instance of the CityLens2D class
        /// </summary>
        /// <remarks>This constructor cannot be explicitly called in code and is
        /// only intended to be used in XAML views.</remarks>
        public CityLens2D()
        {
            // Starting values: the near-distance ceiling, 4 degrees of overlap padding, 240 by 60
            // POI boxes and 80 px grid rows.
            this.farDistClipping = 20050000f;
            this.overlapBuffer = 4;
            this.animationDuration = new Duration(TimeSpan.FromMilliseconds(ARSettings.DefaultInstance.AnimationDuration));
            this.poiWidth = 240;
            this.poiHeight = 60;
            this.rowHeight = 80;
            this.isFirstRenderingOfLayout = true;
            this.transitionControls = new Dictionary<string, POIItemControl>();

            deviceOrientation = PageOrientation.Landscape;

            this.frozenAttitude = Matrix.Identity;
            this.IsLayoutUpdateEnabled = true;

            this.mapContainer = new MapContainer();
            this.mapContainer.MyPositionTap += MyPos_Tap;
            this.mapContainer.hideMap.Completed += new EventHandler(mapAnimation_Completed);
            this.mapContainer.showMap.Completed += new EventHandler(mapAnimation_Completed);
            this.mapContainer.Opacity = 0;
            // The width follows the root visual's height, matching the landscape layout, and falls
            // back to 800 before a root visual exists.
            this.mapContainer.Width = this.Width = (Application.Current.RootVisual == null) ? 800 : Application.Current.RootVisual.RenderSize.Height;
            this.mapContainer.Height = 880;
            // The order matters. FindViewFinderDimensions sets the view size and pixelsPerDegree,
            // InitializeCameraParams uses the view size, and CameraView2D divides by
            // pixelsPerDegree.
            this.FindViewFinderDimensions(PageOrientation.Landscape);
            this.InitializeCameraParams();

            this.CameraView2D();

            // The engine is fetched only after CameraView2D, so the calls above must not use
            // arEngine.
            arEngine = AREngine.DefaultInstanceInternal;
            this.mapContainer.map.Height = 880;
            GeoCoordinate tempCoordinate = (this.arEngine.Location);
            if (tempCoordinate != null)
            {
                this.mapContainer.map.Center = tempCoordinate;
            }
            this.mapContainer.map.Heading = this.arEngine.CurrentHeading;

            // The map container starts with its pitch rotated to -95 degrees.
            this.mapContainer.Pitch.RotationX = -95;

            // The span between the start and end pitch is stored as maxPitchOffset. The state
            // logic reads only the end pitch.
            this.pitchForTransitionStart = ARSettings.DefaultInstance.TransitionPitchAngleStart;
            this.pitchForTransitionEnd = ARSettings.DefaultInstance.TransitionPitchAngleEnd;
            this.maxPitchOffset = this.pitchForTransitionEnd - this.pitchForTransitionStart;

            this.mapManager = new MapManager(this.mapContainer.map);
            this.mapManager.MarkerTapped += new MapManager.MarkerTappedHandler(this.mapManager_MarkerTapped);
            this.mapManager.MarkerOpened += new MapManager.MarkerTappedHandler(this.mapManager_MarkerOpened);

            // Taps that no POI or cluster control has handled reach OnEmptyAreaTap.
            this.Tap += new EventHandler<GestureEventArgs>(OnEmptyAreaTap);
            this.Loaded += new RoutedEventHandler(CityLens2D_Loaded);         
        }

        /// <summary>
        /// Runs once: it unsubscribes itself and evaluates the attitude, so a first view state is
        /// chosen as soon as the view is loaded.
        /// </summary>
        private void CityLens2D_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= new RoutedEventHandler(CityLens2D_Loaded);
            OnAttitudeChanged();
        }



        /// <summary>
        /// Freeze CityLens in current location by stopping update of points or pois on screen.
        /// </summary>
        public void Freeze()
        {
            // While frozen, Render2D uses frozenHeading instead of the live heading, and
            // OnAttitudeChanged will not enter map view. frozenAttitude is stored but not read
            // here.
            this.frozenAttitude = this.arEngine.RotationMatrix;
            this.frozenHeading = this.arEngine.CurrentHeading;
            this.isFrozen = true;
        }

        /// <summary>
        /// Unfreezes CityLens and starts regular update of points or pois on screen.
        /// </summary>
        public void UnFreeze()
        {
            this.isFrozen = false;
        }

        /// <summary>
        /// Collapses an expanded cluster, raises the empty-tap event and clears the selection.
        /// </summary>
        private void OnEmptyAreaTap(object sender, GestureEventArgs e)
        {
            if (this.clusterViewEnabled && !this.clusterAnimInProgress)
            {
                this.HideClusterPOIs();
            }
            this.TriggerEmptyTap(this, e.GetPosition(this));
            this.lastTappedControl = null;
        }

        protected override void OnARItemsChanged()
        {
            // Directives are read before the refresh because UseOcclusionLayout, used during
            // layout, depends on them.
            this.QueryDirectives = AREngine.DefaultInstance.QueryDirectives;
            this.Refresh2D(this.ARItems);
        }

        protected override void OnHeadingChanged()
        {
            // Heading changes re-render unless a cluster is expanded, since ShowClusterPOIs places
            // the members itself.
            if(this.clusterViewEnabled == false)
                this.Render2D();
        }

        /// <summary>
        /// Called on attitude changes and once on load. It updates view-finder size and upside-down
        /// rotation when orientation changes, and hides everything when AR controls are hidden. On
        /// the UI thread it then runs the view state machine: pitch from -20 up to
        /// pitchForTransitionEnd with roll under 50 degrees selects map view, and anything else
        /// selects AR view. A switch from the other view passes through inTransition, and a running
        /// transition can be abandoned.
        /// </summary>
        protected override void OnAttitudeChanged()
        {
            if (!IsLayoutUpdateEnabled)
                return;

            // deviceOrientation updates at once while the size is recomputed later on the UI
            // thread, so each change triggers one recompute.
            if(this.deviceOrientation != this.arEngine.DeviceOrientation)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    this.FindViewFinderDimensions(this.arEngine.DeviceOrientation);
                });
                this.deviceOrientation = this.arEngine.DeviceOrientation;
            }
            if(this.arEngine.DeviceOrientation == PageOrientation.LandscapeRight)
            {
                if(this.isUpsideDown == false)
                {
                    this.isUpsideDown = true;
                    this.RotateViewFinder(180);
                }
            }
            else
            {
                if (this.isUpsideDown == true)
                {
                    this.isUpsideDown = false;
                    this.RotateViewFinder(0);
                }
            }
            if (this.ARControlsVisibility == Visibility.Collapsed)
            {
                this.HideARControls();
                return;
            }
            // A render is running or a cluster is open. This change is dropped, and a later
            // attitude change is handled normally.
            if (this.renderInProgress || IsClusterExpanded)
                return;

            this.Dispatcher.BeginInvoke(delegate()
            {
                if (this.animationInProgress || mapAnimationInProgress)
                {
                    if (this.currentState == State.inTransition)
                    {
                        // The pitch has returned to the side the transition started from, so the
                        // transition is abandoned. If showMap is running the transition came from
                        // AR, and AR view is restored; otherwise hideMap is stopped and map view
                        // is restored. The layout storyboard is ended first through
                        // ARStoryboardCompleted.
                        if( ((this.lastState == State.inMap && (this.arEngine.Pitch < pitchForTransitionEnd)) || 
                            (this.lastState == State.inAR && (this.arEngine.Pitch > pitchForTransitionEnd))) )
                        {
                            this.ARStoryboardCompleted(this, null);
                            if (this.mapContainer.showMap.GetCurrentState() == ClockState.Active)
                            {                                
                                mapContainer.showMap.Stop();
                                (mapContainer.mapGrid.Projection as PlaneProjection).RotationX = -90;
                                mapContainer.Visibility = Visibility.Collapsed;
                                this.currentState = State.inAR;
                                removeTransitionControls();
                                this.isFirstRenderingOfLayout = true;
                            }
                            else
                            {
                                mapContainer.hideMap.Stop();
                                ShowPoiMarkers();
                                this.currentState = State.inMap;
                            }
                            this.lastState = State.inTransition;
                            this.mapAnimationInProgress = false;
                            if (this.viewChanged != null)
                            {
                                this.viewChanged(this.currentState);
                            }
                        }                        
                    }
                    return;
                }

                // While inTransition without a running animation, rendering continues and no new
                // state is chosen.
                if (currentState == State.inTransition)
                {
                    this.Render2D();
                    return;
                }

                // lastState takes the current state before deciding. default(State) here means
                // this is the first decision.
                this.lastState = this.currentState;
                if (!isFrozen && arEngine.Pitch >= -20 && arEngine.Pitch <= pitchForTransitionEnd && Math.Abs(arEngine.Roll) < 50)
                {
                    if (mapContainer.Visibility != Visibility.Visible)
                        mapContainer.Visibility = this.Visibility;

                    if (arEngine.Pitch <= pitchForTransitionEnd)
                    {
                        mapContainer.Opacity = 1;
                        // The first decision goes straight to map view without a transition.
                        if (lastState == default(State))
                        {
                            this.mapManager.JumpToBoundingBox();
                            this.currentState = State.inMap;
                            ShowPoiMarkers();
                            (mapContainer.mapGrid.Projection as PlaneProjection).RotationX = 0;
                            if (this.viewChanged != null)
                            {
                                this.viewChanged(State.inMap);
                            }
                            this.Render2D();
                        }
                        else if (this.currentState == State.inAR)
                        {
                            // From AR view, the map jumps to the layout box, transition controls
                            // are created, and the render starts showMap.
                            this.mapManager.JumpToBoundingBox();
                            this.lastState = State.inAR;
                            this.currentState = State.inTransition;
                            if (this.viewChanged != null)
                            {
                                this.viewChanged(State.inTransition);
                            }
                            this.AddTransitionControls();
                            this.Render2D();
                        }
                        else
                        {
                            this.lastState = this.currentState;
                            this.currentState = State.inMap;
                        }
                    }
                }
                else
                {
                    // The first decision goes straight to AR view.
                    if (lastState == default(State))
                    {
                        this.currentState = State.inAR;
                        if (this.viewChanged != null)
                        {
                            this.viewChanged(State.inAR);
                        }
                        this.Render2D();
                    }
                    else if (this.currentState == State.inMap)
                    {
                        // From map view, entering inTransition makes the render start hideMap and
                        // animate the POIs up from their map points.
                        this.lastState = State.inMap;
                        this.currentState = State.inTransition;
                        if (this.viewChanged != null)
                        {
                            this.viewChanged(State.inTransition);
                        }
                        this.Render2D();
                    }
                    else
                    {
                        // Already in AR view: the state is kept and the map stays collapsed.
                        this.currentState = State.inAR;
                        if (mapContainer.Visibility != Visibility.Collapsed)
                            mapContainer.Visibility = Visibility.Collapsed;
                    }
                }
            });
        }

        internal void clearItems()
        {
            this.Children.Clear();
        }

        /// <summary>
        /// Requires the parent to be a Panel that contains an ARDisplay. The first ARDisplay found
        /// is rotated using the current view-finder size.
        /// </summary>
        private void RotateViewFinder(int angle)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                ARDisplay arDisplay = ((Panel)this.Parent).Children.OfType<ARDisplay>().First();
                arDisplay.RotateViewFinder(angle, viewFinderWidth, viewFinderHeight);

            });
        }
        /// <summary>
        /// Collapse a expanded cluster of POIs if one is expanded
        /// </summary>
        public void CollapseCluster()
        {
            // Does nothing when no cluster is expanded.
            if (this.clusterViewEnabled)
            {
                this.HideClusterPOIs();
            }
        }

        /// <summary>
        /// Gets value indicating whether cluster view is expanded or not
        /// </summary>
        public Boolean IsClusterExpanded
        {
            get
            {
                return this.clusterViewEnabled;
            }
        }

        /// <summary>
        /// The focal centre is the view-finder centre. cameraAngle is the horizontal view angle
        /// truncated to whole degrees: 1.143 rad gives 65. Start and End are its halves measured
        /// from 360 and from 0, 328 and 32, and both are then widened by poiWidth.
        /// </summary>
        private void InitializeCameraParams()
        {
            cameraFocalLengthInPixels = 670;
            cameraFocalCenter = new Vector2((float)(this.viewFinderWidth / 2), (float)(this.viewFinderHeight / 2));

            cameraAngle = (int)MathHelper.ToDegrees(this.HorizontalcameraAngle);
            cameraAngleStart = 360 - (cameraAngle / 2);
            cameraAngleEnd = (cameraAngle / 2);
            cameraAngleStart = cameraAngleStart - poiWidth;
            cameraAngleEnd = cameraAngleEnd + poiWidth;
        }

        /// <summary>
        /// Gets or sets the Visibility properties of AR controls. Shows or Hides the ARControl's visibilty.
        /// </summary>
        public Visibility ARControlsVisibility { get; set; }

        /// <summary>
        /// Collapses an open cluster, then hides every canvas child, the map container included.
        /// </summary>
        private void HideARControls()
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                if (this.clusterViewEnabled)
                {
                    this.HideClusterPOIs();
                }
                foreach (UIElement tempChild in Children)
                {
                    tempChild.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Piecewise skew factor by X in 100 px steps, from -1.5 below 100 up to 2 for 500 to 599.
        /// X of 600 or more gives 0.
        /// </summary>
        private static double GetSkewYFactor(double x)
        {
            double tempSkewY = 0;
            if (x < 100)
            {
                tempSkewY = -1.5;
            }
            else if (x < 200)
            {
                tempSkewY = -0.5;
            }
            else if (x < 300)
            {
                tempSkewY = 0;
            }
            else if (x < 400)
            {
                tempSkewY = 0.5;
            }
            else if (x < 500)
            {
                tempSkewY = 1.5;
            }
            else if (x < 600)
            {
                tempSkewY = 2;
            }
            return tempSkewY;
        }

        /// <summary>
        /// Shared by band controls and expanded-cluster member controls. It records the selection,
        /// raises ItemSelect with the item and its control, and marks the tap handled so
        /// OnEmptyAreaTap does not clear the selection.
        /// </summary>
        private void lvControl_Tap(object sender, GestureEventArgs e)
        {
            POIItem lvItem = null;
            POIItemControl tempHotSpot = sender as POIItemControl;
            if (tempHotSpot != null)
            {
                lvItem = tempHotSpot.Item;
                this.lastTappedControl = tempHotSpot;
                if (this.itemSelect != null)
                {
                    itemSelect(lvItem, new ItemEventArgs(lvItem, tempHotSpot));
                }
                e.Handled = true;
            }

        }

        /// <summary>
        /// Called when an AR transition is triggered by updating the OcclusionFeatureEnabled Flag
        /// </summary>
        public void OcclusionFlagChanged()
        {
            // An expanded cluster is collapsed before the occlusion render, because Render2D skips
            // band placement while a cluster is open.
            if (this.IsClusterExpanded)
            {
                this.HideClusterPOIs();
            }
            this.PerformOcclusionTransition();
        }
        
        #region IViewHandlers
        /// <summary>
        /// Backing delegate for ItemSelect, raised from lvControl_Tap.
        /// </summary>
        private event EventHandler<ItemEventArgs> itemSelect;
        /// <summary>
        /// Event for Item selection
        /// </summary>
        /// <param name="sender">Item control</param>
        /// <param name="e">Item event argument</param>
        public event EventHandler<ItemEventArgs> ItemSelect
        {
            add { itemSelect = (EventHandler<ItemEventArgs>)Delegate.Combine(itemSelect, value); }
            remove
            {
                EventHandler<ItemEventArgs> comparand = itemSelect;
                EventHandler<ItemEventArgs> comparand2;
                do
                {
                    comparand2 = comparand;
                    EventHandler<ItemEventArgs> value2 = (EventHandler<ItemEventArgs>)Delegate.Remove(comparand2, value);
                    comparand = Interlocked.CompareExchange<EventHandler<ItemEventArgs>>(ref itemSelect, value2, comparand2);
                }
                while ((object)comparand != comparand2);
            }
        }

        /// <summary>
        /// Removes list of ItemSelect Handlers
        /// </summary>
        public void RemoveItemSelectHandlers()
        {
            // Walks a snapshot of the invocation list and unsubscribes each handler, which leaves
            // the event empty.
            if (this.itemSelect != null)
            {
                foreach (Delegate d in itemSelect.GetInvocationList())
                {
                    this.ItemSelect -= (EventHandler<ItemEventArgs>)d;
                }
            }
        }

        /// <summary>
        /// Backing delegate for MapItemSelect, raised when a map marker is tapped.
        /// </summary>
        private event EventHandler<ItemEventArgs> mapItemSelect;
        /// <summary>
        /// Event for item selection from Map view
        /// </summary>
        /// <param name="e">Item event argument</param>
        public event EventHandler<ItemEventArgs> MapItemSelect
        {
            add { mapItemSelect = (EventHandler<ItemEventArgs>)Delegate.Combine(mapItemSelect, value); }
            remove
            {
                EventHandler<ItemEventArgs> comparand = mapItemSelect;
                EventHandler<ItemEventArgs> comparand2;
                do
                {
                    comparand2 = comparand;
                    EventHandler<ItemEventArgs> value2 = (EventHandler<ItemEventArgs>)Delegate.Remove(comparand2, value);
                    comparand = Interlocked.CompareExchange<EventHandler<ItemEventArgs>>(ref mapItemSelect, value2, comparand2);
                }
                while ((object)comparand != comparand2);
            }
        }

        /// <summary>
        /// Backing delegate for MapItemOpen, raised when a map marker is opened.
        /// </summary>
        private event EventHandler<ItemEventArgs> mapItemOpen;
        /// <summary>
        /// Event for opening of POI item in Map view
        /// </summary>
        /// <param name="e">Item event argument</param>
        public event EventHandler<ItemEventArgs> MapItemOpen
        {
            add { mapItemOpen = (EventHandler<ItemEventArgs>)Delegate.Combine(mapItemOpen, value); }
            remove
            {
                EventHandler<ItemEventArgs> comparand = mapItemOpen;
                EventHandler<ItemEventArgs> comparand2;
                do
                {
                    comparand2 = comparand;
                    EventHandler<ItemEventArgs> value2 = (EventHandler<ItemEventArgs>)Delegate.Remove(comparand2, value);
                    comparand = Interlocked.CompareExchange<EventHandler<ItemEventArgs>>(ref mapItemOpen, value2, comparand2);
                }
                while ((object)comparand != comparand2);
            }
        }

        /// <summary>
        /// Removes list of MapItemSelect Handlers
        /// </summary>
        public void RemoveMapItemSelectHandlers()
        {
            // Same snapshot-and-remove loop as RemoveItemSelectHandlers.
            if (this.mapItemSelect != null)
            {
                foreach (Delegate d in mapItemSelect.GetInvocationList())
                {
                    this.MapItemSelect -= (EventHandler<ItemEventArgs>)d;
                }
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Marks the tap handled after LayoutRootTapHandler, so it goes no further.
        /// </summary>
        private void LayoutRoot_Tap(object sender, GestureEventArgs e)
        {
            LayoutRootTapHandler(sender, e);
            e.Handled = true;
        }
        /// <summary>
        /// Landscape orientations and None take the width from the root's height and the height
        /// from its width, or 800 by 480 before a root visual exists, with pixels per degree from
        /// the horizontal angle. Portrait orientations use the sizes as they are with the vertical
        /// angle: 800 / 46.4 gives about 17.2 px per degree.
        /// </summary>
        private void FindViewFinderDimensions(PageOrientation orientation)
        {
            switch (orientation)
            {
                case PageOrientation.Landscape:
                case PageOrientation.LandscapeLeft:
                case PageOrientation.LandscapeRight:
                case PageOrientation.None:
                    {
                        this.viewFinderWidth = (Application.Current.RootVisual == null) ? 800 : (int)Application.Current.RootVisual.RenderSize.Height;
                        this.viewFinderHeight = (Application.Current.RootVisual == null) ? 480 : (int)Application.Current.RootVisual.RenderSize.Width;
                        this.fov = HorizontalcameraAngle * ((float)viewFinderHeight / (float)viewFinderWidth);
                        this.pixelsPerDegree = this.viewFinderWidth / MathHelper.ToDegrees(this.HorizontalcameraAngle);
                        break;
                    }
                case PageOrientation.Portrait:
                case PageOrientation.PortraitUp:
                case PageOrientation.PortraitDown:
                    {
                        this.viewFinderWidth = (Application.Current.RootVisual == null) ? 480 : (int)Application.Current.RootVisual.RenderSize.Width;
                        this.viewFinderHeight = (Application.Current.RootVisual == null) ? 800 : (int)Application.Current.RootVisual.RenderSize.Height;
                        this.fov = VerticalcameraAngle * ((float)viewFinderHeight / (float)viewFinderWidth);
                        this.pixelsPerDegree = this.viewFinderHeight / MathHelper.ToDegrees(this.VerticalcameraAngle);
                        break;
                    }
            }
        }
        #endregion


        #region mapControlCustomMethods

        /// <summary>
        /// Subscribes the one-shot map_ViewChanged and flies the map back to the layout's bounding
        /// box.
        /// </summary>
        private void MyPos_Tap(object sender, GestureEventArgs e)
        {
            mapContainer.map.ViewChanged += new EventHandler<MapViewChangedEventArgs>(map_ViewChanged);
            this.mapManager.JumpToBoundingBox(MapAnimationKind.Parabolic);
        }
        #endregion
    }
}
