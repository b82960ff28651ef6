using System.Device.Location;

namespace TelmeVik.Engine
{
    /// <summary>
    /// The item class used by the text and image search services.
    /// </summary>
    public class SearchResult
    {
        public string Title { set; get; }
        public GeoCoordinate Location { set; get; }
        public string MapIcon { set; get; }
        public string Id { set; get; }
        /// <summary>
        /// Preformatted distance text, copied from POIItem.DistanceText.
        /// </summary>
        public string Distance { set; get; }
        public int Rating { set; get; }        
        public bool IsOccluded { set; get; }
    }
}
