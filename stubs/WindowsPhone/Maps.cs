// Stand-in for the phone's map control (Microsoft.Phone.Maps.Controls): keeps its layers of
// overlays and its view (centre, zoom level, heading), and converts coordinates to viewport points
// with the Web Mercator projection (256-pixel tiles) turned by the heading. No map is drawn.
namespace Microsoft.Phone.Maps.Controls
{
    using System;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.Windows;
    using System.Windows.Controls;

    public enum MapAnimationKind
    {
        None,
        Linear,
        Parabolic
    }

    /// <summary>An area bounded by two latitudes and two longitudes.</summary>
    public class LocationRectangle
    {
        public LocationRectangle(double north, double west, double south, double east)
        {
            this.North = north;
            this.West = west;
            this.South = south;
            this.East = east;
        }

        public double North { get; private set; }
        public double West { get; private set; }
        public double South { get; private set; }
        public double East { get; private set; }
    }

    /// <summary>Raised when the map's view has changed.</summary>
    public class MapViewChangedEventArgs : EventArgs
    {
    }

    /// <summary>An element placed on the map at a coordinate.</summary>
    public class MapOverlay : DependencyObject
    {
        public object Content { get; set; }
        public GeoCoordinate GeoCoordinate { get; set; }
        public Point PositionOrigin { get; set; }
    }

    /// <summary>A layer of overlays.</summary>
    public class MapLayer : Collection<MapOverlay>
    {
    }

    /// <summary>The layers of a map, bottom first.</summary>
    public class MapLayerCollection : Collection<MapLayer>
    {
    }

    /// <summary>The map control.</summary>
    public class Map : Control
    {
        public Map()
        {
            this.Layers = new MapLayerCollection();
            this.Center = GeoCoordinate.Unknown;
            this.ZoomLevel = 1;
        }

        public event EventHandler<MapViewChangedEventArgs> ViewChanged;

        public MapLayerCollection Layers { get; private set; }
        public GeoCoordinate Center { get; set; }
        public double ZoomLevel { get; set; }
        public double Heading { get; set; }

        /// <summary>Shows the centre at the zoom level and heading; ViewChanged follows through the dispatcher.</summary>
        public void SetView(GeoCoordinate center, double zoomLevel, double heading, MapAnimationKind animationKind)
        {
            this.Center = center;
            this.ZoomLevel = zoomLevel;
            this.Heading = heading;
            this.Dispatcher.BeginInvoke(() =>
            {
                if (this.ViewChanged != null)
                {
                    this.ViewChanged(this, new MapViewChangedEventArgs());
                }
            });
        }

        /// <summary>Shows the whole area at the largest zoom level (1 to 20) where it fits the viewport.</summary>
        public void SetView(LocationRectangle boundingRectangle, MapAnimationKind animationKind)
        {
            double width = Math.Abs(MercatorX(boundingRectangle.East) - MercatorX(boundingRectangle.West)) * 256;
            double height = Math.Abs(MercatorY(boundingRectangle.South) - MercatorY(boundingRectangle.North)) * 256;
            double zoom = Math.Log(Math.Min(this.ActualWidth / width, this.ActualHeight / height), 2);
            zoom = double.IsNaN(zoom) ? 1 : Math.Max(1, Math.Min(20, zoom));
            GeoCoordinate center = new GeoCoordinate((boundingRectangle.North + boundingRectangle.South) / 2, (boundingRectangle.West + boundingRectangle.East) / 2);
            this.SetView(center, zoom, this.Heading, animationKind);
        }

        /// <summary>The point of the viewport where the coordinate is shown.</summary>
        public Point ConvertGeoCoordinateToViewportPoint(GeoCoordinate geoCoordinate)
        {
            double scale = 256 * Math.Pow(2, this.ZoomLevel);
            double dx = (MercatorX(geoCoordinate.Longitude) - MercatorX(this.Center.Longitude)) * scale;
            double dy = (MercatorY(geoCoordinate.Latitude) - MercatorY(this.Center.Latitude)) * scale;
            double heading = this.Heading * Math.PI / 180;
            return new Point(
                (this.ActualWidth / 2) + (dx * Math.Cos(heading)) + (dy * Math.Sin(heading)),
                (this.ActualHeight / 2) - (dx * Math.Sin(heading)) + (dy * Math.Cos(heading)));
        }

        private static double MercatorX(double longitude)
        {
            return (longitude + 180) / 360;
        }

        private static double MercatorY(double latitude)
        {
            double sin = Math.Sin(latitude * Math.PI / 180);
            return 0.5 - (Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI));
        }
    }
}
