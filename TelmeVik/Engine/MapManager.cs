using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Device.Location;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using Microsoft.Phone.Maps.Controls;
using System.Windows.Media.Imaging;
using TelmeVik.View;
using TelmeVik.Model;

namespace TelmeVik.Engine
{
    /// <summary>
    /// A class used to place markers of POIs on the maps and animate the map.
    /// </summary>
    public class MapManager
    {
        #region Delegates and events

        public delegate void MarkerTappedHandler(Object sender, string Id);
        public event MarkerTappedHandler MarkerTapped;
        public event MarkerTappedHandler MarkerOpened;

        #endregion

        #region private attributes

        /// <summary>
        /// Holds only POI markers. Its contents are cleared and rebuilt by the Remove* and
        /// AddMarker methods.
        /// </summary>
        private MapLayer poiLayer;
        /// <summary>
        /// Added to the map before poiLayer, so the user's position marker is drawn beneath the POI
        /// markers.
        /// </summary>
        private MapLayer centerLayer;
        /// <summary>
        /// Keyed by POI Id. An entry can exist while its overlay is absent from poiLayer, between
        /// RemoveOldMarkers and the next AddMarker(POIItem).
        /// </summary>
        private Dictionary<string, MapOverlay> poiOverlays;
        private Map map;
        private bool isPoiLayerVisible;
        /// <summary>
        /// At most one marker is expanded at a time. Opening another marker or tapping the map
        /// collapses it.
        /// </summary>
        private MapMarker openMarker;
        private MapOverlay centerOverlay;
        private GeoCoordinate userLocation;
        #endregion
     
        #region public members

        /// <summary>
        /// When true, ShowPoiMarkers leaves occluded markers hidden.
        /// </summary>
        public bool OcclusionFeatureEnabled;

        #endregion

        #region Construction
        /// <summary>
        /// Constructor for MapManager.
        /// </summary>
        public MapManager()
        {
            // No map is attached, so poiLayer and centerLayer stay null until Map is assigned.
            poiOverlays = new Dictionary<string, MapOverlay>();
        }

        /// <summary>
        /// Initializes a new instance of the POI Layer class with given map instance.
        /// </summary>
        /// <param name="mapInstance">The map instance.</param>
        public MapManager(Map mapInstance)
        {
            poiLayer = new MapLayer();
            poiOverlays = new Dictionary<string, MapOverlay>();
            map = mapInstance;
            if (map != null)
            {
                centerLayer = new MapLayer();
                map.Layers.Add(centerLayer);
                poiLayer = new MapLayer();
                map.Layers.Add(poiLayer);
                isPoiLayerVisible = true;
                // A tap on the map background collapses the currently open marker.
                map.Tap += map_Tap;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the map control to which the marker overlay is attached to.
        /// </summary>
        public Map Map
        {
            get
            {
                return map;
            }

            set
            {
                if (value != null)
                {
                    if (map != null)
                    {
                        map.Tap -= map_Tap;
                        map.Layers.Remove(centerLayer);
                        map.Layers.Remove(poiLayer);
                    }
                    map = value;
                    // The layers, with the markers already placed, move from the previous map;
                    // only the first assignment makes them.
                    centerLayer = centerLayer ?? new MapLayer();
                    map.Layers.Add(centerLayer);
                    poiLayer = poiLayer ?? new MapLayer();
                    map.Layers.Add(poiLayer);
                    isPoiLayerVisible = isPoiLayerVisible || poiOverlays.Count == 0;
                    map.Tap += map_Tap;
                }
            }
        }
        #endregion

        #region private methods

        internal void map_Tap(object sender, GestureEventArgs e)
        {
            if (openMarker != null)
            {
                openMarker.Collapse();
            }
            openMarker = null;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Clears all the markers from the map.
        /// </summary>
        public void RemoveMarkers()
        {
            foreach (KeyValuePair<string, MapOverlay> item in poiOverlays)
            {
                // Handlers are detached before the dictionary is cleared. Otherwise the discarded
                // markers would keep this manager referenced through their events.
                MapMarker currMarker = item.Value.Content as MapMarker;
                currMarker.MarkerTapped -= new MapManager.MarkerTappedHandler(mapMarkerTap);
                currMarker.MarkerOpened -= new MapManager.MarkerTappedHandler(mapMarkerOpen);
            }

            poiOverlays.Clear();
            poiLayer.Clear();
            isPoiLayerVisible = true;
        }

        /// <summary>
        /// Clears all the markers that are in the current view from the map, with the exception of those in the ARItems list, the
        /// new POIs to be displayed. This way markers which are the same don't need to be cleared, and then be added back again.
        /// </summary>
        /// <param name="newArItems">The POIs that are going to be placed on the screen.</param>
        public void RemoveOldMarkers(Collection<ARItem> newArItems)
        {
            // Every marker is unsubscribed, including those kept below. AddMarker(POIItem)
            // subscribes kept markers again, so each one ends up with exactly one handler of each
            // kind.
            foreach (KeyValuePair<string, MapOverlay> item in poiOverlays)
            {
                MapMarker currMarker = item.Value.Content as MapMarker;
                currMarker.MarkerTapped -= new MapManager.MarkerTappedHandler(mapMarkerTap);
                currMarker.MarkerOpened -= new MapManager.MarkerTappedHandler(mapMarkerOpen);
            }

            MapOverlay currOverlay;
            Dictionary<string, MapOverlay> newOverlays = new Dictionary<string, MapOverlay>();

            // Ids in newArItems without an existing overlay are skipped. Callers add them later
            // through AddMarker.
            foreach (ARItem item in newArItems)
            {
                currOverlay = null;
                if (poiOverlays.TryGetValue(item.Id, out currOverlay))
                {
                    newOverlays.Add(item.Id, currOverlay);
                }
            }

            poiOverlays = newOverlays;
            // The layer is emptied even for kept overlays. Each one must be re-added through
            // AddMarker(POIItem) to appear again. Kept markers keep their opacity, so the
            // visibility flag stays as it is.
            poiLayer.Clear();
        }

        /// <summary>
        /// Adds a marker to the map, based on a Data.SearchResult object.
        /// </summary>
        /// <param name="itemData">The item data for the marker.</param>
        public void AddMarker(SearchResult itemData)
        {
            // A duplicate Id is ignored, so the first marker for an Id stays. Items without a map
            // icon are never shown.
            if (Map == null || poiOverlays.ContainsKey(itemData.Id) || itemData.MapIcon == null)
            {
                return;
            }
            MapOverlay overlay = new MapOverlay();
            overlay.GeoCoordinate = itemData.Location;
            // Anchors the icon at its bottom centre, so the marker's tip sits on the coordinate.
            overlay.PositionOrigin = new Point(0.5, 1.0);

            BitmapImage poiLayerImg = new BitmapImage(new Uri(itemData.MapIcon, UriKind.Relative));
            MapMarker mapMarker = new MapMarker(itemData);
            mapMarker.IconSource = poiLayerImg;
            // A marker added while the markers are hidden stays hidden until ShowPoiMarkers.
            mapMarker.Opacity = isPoiLayerVisible ? 1 : 0;

            overlay.Content = mapMarker;
            poiOverlays.Add(itemData.Id, overlay);
            poiLayer.Add(overlay);
            mapMarker.MarkerTapped += new MapManager.MarkerTappedHandler(mapMarkerTap);
            mapMarker.MarkerOpened += new MapManager.MarkerTappedHandler(mapMarkerOpen);
        }

        /// <summary>
        /// Adds a marker to the map, based on a POI object.
        /// </summary>
        /// <param name="poi">The POI to be added to the map.</param>
        public void AddMarker(POIItem poi)
        {
            MapOverlay overlay = null;

            // This reuses an overlay kept by RemoveOldMarkers, refreshing only its distance and
            // occlusion. Calling it for an overlay already in poiLayer would subscribe its
            // handlers a second time.
            if (poiOverlays.TryGetValue(poi.Id, out overlay))
            {
                MapMarker mapMarker = overlay.Content as MapMarker;
                mapMarker.Distance = poi.DistanceText;
                mapMarker.IsOccluded = poi.IsOccluded;
                mapMarker.MarkerTapped += new MapManager.MarkerTappedHandler(mapMarkerTap);
                mapMarker.MarkerOpened += new MapManager.MarkerTappedHandler(mapMarkerOpen);
                poiLayer.Add(overlay);
            }
            else
            {
                // Rating is truncated toward zero by the int cast. For example, 4.7 becomes 4.
                SearchResult itemData = new SearchResult()
                {
                    Id = poi.Id,
                    Title = poi.Title,
                    Distance = poi.DistanceText,
                    Location = poi.GeoLocation,
                    MapIcon = poi.Icon,
                    Rating = (int)poi.Rating,
                    IsOccluded = poi.IsOccluded
                };
                this.AddMarker(itemData);
            }
        }

        private void mapMarkerOpen(Object sender, string Id)
        {
            // Throws KeyNotFoundException if the marker's Id is no longer in poiOverlays.
            MapOverlay overlay = poiOverlays[Id];

            // Removing and re-adding the overlay moves it to the end of the layer, so the opened
            // marker draws above the others.
            poiLayer.Remove(overlay);
            poiLayer.Add(overlay);

            if (openMarker != null)
            {
                openMarker.Collapse();
            }
            openMarker = sender as MapMarker;

            if (MarkerOpened != null)
            {
                MarkerOpened(sender, Id);
            }
        }

        private void mapMarkerTap(Object sender, string markerId)
        {
            if (MarkerTapped != null)
            {
                MarkerTapped(sender, markerId);
            }
        }

        /// <summary>
        /// Makes POI markers on the map become hidden.
        /// </summary>
        public void HidePoiMarkers()
        {
            if (isPoiLayerVisible)
            {
                if (openMarker != null)
                {
                    openMarker.Collapse();
                }
                // Markers are hidden by opacity, not removed, so their overlays and Ids stay
                // registered.
                foreach (MapOverlay mapOverlay in poiOverlays.Values)
                {
                    (mapOverlay.Content as FrameworkElement).Opacity = 0;
                }
                isPoiLayerVisible = false;
            }
        }

        /// <summary>
        /// Makes POI markers visible on the map.
        /// </summary>
        public void ShowPoiMarkers(string selectedItemId = null)
        {
            if (!isPoiLayerVisible)
            {
                foreach (MapOverlay mapOverlay in poiOverlays.Values)
                {
                    // With occlusion enabled, occluded markers keep opacity 0 and cannot be opened
                    // from here.
                    if (OcclusionFeatureEnabled == false || (OcclusionFeatureEnabled == true && (mapOverlay.Content as MapMarker).IsOccluded == false))
                    {
                        (mapOverlay.Content as FrameworkElement).Opacity = 1;

                        // Only a visible marker whose Id matches selectedItemId has its bubble
                        // opened. A null selectedItemId opens none unless a marker's Id is also
                        // null.
                        if (selectedItemId == (mapOverlay.Content as MapMarker).MarkerId)
                        {
                            (mapOverlay.Content as MapMarker).OpenInfoBubble();
                        }
                    }                    
                }
                isPoiLayerVisible = true;
            }
        }

        /// <summary>
        /// Centers the map at a specific location, at a specific heading direction with specific animation.
        /// </summary>
        /// <param name="location">The location to center at.</param>
        /// <param name="animationKind">The animation used for the centering.</param>
        /// <param name="heading">The compass heading for where to turn the map.</param>
        public void CenterAt(GeoCoordinate location, MapAnimationKind animationKind , double heading = 0.0)
        {
            if (Map != null)
            {                
                // Keeps the current zoom level and changes only the centre and heading.
                map.SetView(location, map.ZoomLevel, heading, animationKind);
                ShowCenterAt(location);                
            }
        }

        /// <summary>
        /// Gets or sets the user location.
        /// </summary>
        public GeoCoordinate UserLocation
        {
            get
            {
                return userLocation;
            }

            set
            {
                // Null is ignored and leaves the previous location. A non-null value requires Map
                // to be set, because map is used without a check.
                if (value == null)
                {
                    return;
                }

                map.Center = value;
                ShowCenterAt(value);
                userLocation = value;
            }
        }

        /// <summary>
        /// Places a marker in the map, at a specific location.
        /// </summary>
        /// <param name="location">The location for where to place the marker.</param>
        public void ShowCenterAt(GeoCoordinate location)
        {
            if (Map != null)
            {
                // The position marker is built once on first use and then only moved.
                createCenter();
                centerOverlay.GeoCoordinate = location;
            }
        }

        private void createCenter()
        {
            if (centerOverlay != null)
            {
                return;
            }

            BitmapImage centerMarkerImg = new BitmapImage(new Uri("/TelmeVik;component/Data/myPos_icon.png", UriKind.Relative));

            Image centerMarkerImage = new Image();
            centerMarkerImage.Source = centerMarkerImg;
            centerMarkerImage.Width = 32;
            centerMarkerImage.Height = 32;

            BitmapImage compassConeImg = new BitmapImage(new Uri("/TelmeVik;component/Data/myPos_compassCone.png", UriKind.Relative));

            Image compassImage = new Image();
            compassImage.Source = compassConeImg;
            compassImage.Width = 88;
            compassImage.Height = 80;

            Grid centerMarkerGrid = new Grid();
            centerMarkerGrid.Children.Add(compassImage);
            compassImage.VerticalAlignment = VerticalAlignment.Bottom;
            compassImage.HorizontalAlignment = HorizontalAlignment.Center;
            // Lifts the cone 16 px so its bottom edge meets the vertical middle of the 32 px
            // position icon.
            compassImage.Margin = new Thickness(0, 0, 0, 16);
            centerMarkerGrid.Children.Add(centerMarkerImage);
            centerMarkerImage.VerticalAlignment = VerticalAlignment.Bottom;
            centerMarkerImage.HorizontalAlignment = HorizontalAlignment.Center;

            centerOverlay = new MapOverlay();
            centerOverlay.Content = centerMarkerGrid;
            // The grid is 96 px tall (80 px cone plus 16 px margin), and 0.83 × 96 ≈ 80 px. That
            // is the centre of the icon, which spans 64 to 96 px, so the icon's centre sits on the
            // coordinate.
            centerOverlay.PositionOrigin = new Point(0.5, 0.83);
            if (!centerLayer.Contains(centerOverlay))
            {
                centerLayer.Add(centerOverlay);
            }
        }

        private LocationRectangle boundingBox;
        private MapAnimationKind boundingBoxAnimationKind;

        /// <summary>
        /// Saves the specific bounding box for future jumping instead of initiating a search.
        /// </summary>
        /// <param name="bbox">The bounding box for the map to contain.</param>
        /// <param name="animationKind">The animation to use when jumping into the box.</param>
        public void SetBoundingBox(LocationRectangle bbox, MapAnimationKind animationKind)
        {
            // Stored only. The map moves when JumpToBoundingBox is called.
            boundingBox = bbox;
            boundingBoxAnimationKind = animationKind;
        }

        /// <summary>
        /// Jumps to the saved bounding box.
        /// </summary>
        public void JumpToBoundingBox()
        {
            if (boundingBox != null)
            {
                // Does nothing until SetBoundingBox has stored a box. Requires Map to be set.
                map.SetView(boundingBox, boundingBoxAnimationKind);
            }
        }

        /// <summary>
        /// Jumps to the saved bounding box with a specified animation.
        /// </summary>
        /// <param name="animationKind">The animation to use when jumping into the box.</param>
        public void JumpToBoundingBox(MapAnimationKind animationKind)
        {
            if (boundingBox != null)
            {
                map.SetView(boundingBox, animationKind);
            }
        }

        #endregion members
    }
}
