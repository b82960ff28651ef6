using SecureRouter;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Device.Location;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CityLensLiveTilesAgent
{
    public enum DistanceUnit
    {
        Meters,
        Feet
    };

    /// <summary>
    /// Implement this interface to place your own POI icons
    /// </summary>
    public interface IARIconHolder
    {
        string GetIcon(string id);
    }

    /// <summary>
    /// Turns a place-search JSON response into POIItem objects and drops duplicates. Call ParseText
    /// once per response, because query directives stay on the instance and carry over to later
    /// calls.
    /// </summary>
    public class ItemListParserJSON
    {
        /// <summary>
        /// POIs far off than this will not be
        /// shown in the list.
        /// </summary>
        private const int DiscardPOIDistanceLimit = 50000;

        public bool AvoidGrouping { set; get; }


        public IARIconHolder CategoyIconHolder { set; get; }
        public DistanceUnit DistanceUnit { get; set; }

        public ItemListParserJSON()
        {
            AvoidGrouping = false;
            CategoyIconHolder = new IconHolder();
        }

        public string CategoryIconPath { get; set; }

        public Collection<POIItem> ParseText(string poiListText, Dictionary<string, object> queryDirectives = null)
        {
            // Directives can replace the icon holder, the icon path and AvoidGrouping, which
            // buildPOICollection copies into every item, so they must be applied before parsing.
            CheckQueryDirectives(queryDirectives); //This has to come before parseResponse
            return parseResponse(poiListText);
        }

        public Collection<POIItem> ParseText(Stream jsonStream, Dictionary<string, object> queryDirectives = null)
        {
            //Parse JSON
            var serializer = new DataContractJsonSerializer(typeof(ServerPOIJsonData));
            // Unlike the string overload, a SerializationException is not caught here and goes to
            // the caller. A response without "results" throws NullReferenceException on the next
            // line.
            var sPOIJsonData = (ServerPOIJsonData)serializer.ReadObject(jsonStream);
            List<Item> items = sPOIJsonData.results.items;
            jsonStream.Close();
            //Check for custom search settings
            CheckQueryDirectives(queryDirectives);
            return buildPOICollection(items);
        }

        /// <summary>
        /// filterDistance 0 means no extra filter. Items whose server distance is more than 50000
        /// are always dropped.
        /// </summary>
        private Collection<POIItem> buildPOICollection(List<Item> items, double filterDistance = 0)
        {
            //Copy items from JSON object to a POIItem List
            int maxDistance = DiscardPOIDistanceLimit;

            //Create user's geolocation object
            GeoCoordinateWatcher watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);
            // If permission is denied or no fix is available yet, the user stays Unknown and
            // each item keeps the server's distance from the searched position.
            GeoCoordinate userCoordinate = GeoCoordinate.Unknown;
            watcher.Start();
            // The position is read straight after Start without waiting for a fix, so on a cold
            // start it is often unknown.
            if (watcher.Permission == GeoPositionPermission.Granted && !watcher.Position.Location.IsUnknown)
            {
                userCoordinate = watcher.Position.Location;
            }
            watcher.Stop();

            Collection<POIItem> poiList = new Collection<POIItem>();
            foreach (Item item in items)
            {
                //discard items too far off
                if (item.distance <= maxDistance)
                {
                    if (filterDistance == 0 || item.distance <= filterDistance)
                    {
                        GeoCoordinate coord = getGeoCoordinate(item.position);
                        var newPoi = new POIItem(item.title, item.id, coord, item.averageRating);
                        //Set other properties
                        newPoi.Distance = userCoordinate.IsUnknown ? item.distance : (int)userCoordinate.GetDistanceTo(coord);
                        newPoi.AvoidGrouping = AvoidGrouping;
                        newPoi.DistanceUnit = DistanceUnit;

                        // A fixed CategoryIconPath takes priority over per-category icons.
                        if (!String.IsNullOrEmpty(CategoryIconPath))
                        {
                            newPoi.Icon = CategoryIconPath;
                        }
                        else
                        {
                            newPoi.Icon = CategoyIconHolder.GetIcon(item.category.id);
                        }
                        // Duplicates are checked against items already kept, so the first
                        // occurrence in the response wins.
                        if (!poiMatchInList(newPoi, poiList))
                            poiList.Add(newPoi);
                    }
                }
            }
            return poiList;
        }

        /// <summary>
        /// Return new GeoCoordinate object from latitude and longitude.
        /// </summary>
        private GeoCoordinate getGeoCoordinate(List<double> pos)
        {
            // Expects position as [latitude, longitude]. Fewer than two values throws.
            return new GeoCoordinate(pos[0], pos[1]);
        }

        /// <summary>
        /// Creates POIItems from jsonString.
        /// </summary>
        private Collection<POIItem> parseResponse(string jsonString, double filterDistance = 0)
        {
            var bytes = Encoding.UTF8.GetBytes(jsonString);
            var stream = new MemoryStream(bytes);
            var serializer = new DataContractJsonSerializer(typeof(ServerPOIJsonData));
            ServerPOIJsonData sPOIJsonData = null;
            try
            {
                sPOIJsonData = (ServerPOIJsonData)serializer.ReadObject(stream);
                stream.Close();
            }
            catch (SerializationException)
            {
            }
            // Malformed JSON returns null, not an empty collection. Callers must tell this apart
            // from zero results.
            if (sPOIJsonData == null)
                return null;
            List<Item> items = sPOIJsonData.results.items;
            return buildPOICollection(items, filterDistance);
        }
        /// <summary>
        /// Checks whether p is already in poiList.
        /// </summary>
        /// <param name="p">POIItem.</param>
        /// <param name="c">A collection of POIItem.</param>
        /// <remarks>Criteria to match is 2 POIItems have the same title
        /// and their locations' geo-distance is less than 100 metres
        /// or IDs are equal.</remarks>
        private bool poiMatchInList(POIItem p, Collection<POIItem> c)
        {
            if (p != null)
            {
                // Contains uses reference equality because POIItem does not override Equals, so
                // this catches only the same instance.
                if (c.Contains(p) == true)
                    return true;
                else
                {
                    GeoCoordinate g1 = new GeoCoordinate(p.GeoLocation.Latitude, p.GeoLocation.Longitude);
                    foreach (POIItem e in c)
                    {
                        // Items match if their ids are equal ignoring case, or if their titles are
                        // equal ignoring case and they are less than 100 m apart.
                        if (String.Equals(p.Id, e.Id, StringComparison.OrdinalIgnoreCase) || (String.Equals(p.Title, e.Title, StringComparison.OrdinalIgnoreCase) && (g1.GetDistanceTo(new GeoCoordinate(e.GeoLocation.Latitude, e.GeoLocation.Longitude)) < 100)))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Options set by the user must be checked and used in proper way.
        /// </summary>
        private void CheckQueryDirectives(Dictionary<string, object> queryDirectives)
        {
            //Check for a market's own icon holder class
            if (queryDirectives != null && queryDirectives.ContainsKey("CategoyIconHolder"))
            {
                // The icon holder and the fixed path exclude each other. If both keys are present,
                // CategoryIconPath wins because it is checked second.
                CategoryIconPath = null;
                // If the value is not an IARIconHolder, the holder becomes null and GetIcon will
                // throw for later items.
                CategoyIconHolder = queryDirectives["CategoyIconHolder"] as IARIconHolder;
            }
            //Check whether using the same icon with all POIs
            if (queryDirectives != null && queryDirectives.ContainsKey("CategoryIconPath"))
            {
                CategoyIconHolder = new IconHolder();
                CategoryIconPath = queryDirectives["CategoryIconPath"].ToString();
            }
            //Check for "No Grouping" option
            if (queryDirectives != null && queryDirectives.ContainsKey("AvoidGrouping"))
            {
                // The unboxing cast throws if the value is not a bool.
                AvoidGrouping = (bool)queryDirectives["AvoidGrouping"];
            }
        }

    }

    [DataContract]
    public class ServerPOIJsonData
    {
        [DataMember]
        public Search search { get; set; }
        [DataMember]
        public Results results { get; set; }
    }

    [DataContract]
    public class Search
    {
        [DataMember]
        public Location location { get; set; }
    }

    [DataContract]
    public class Location
    {
        [DataMember]
        public List<double> position { get; set; }
    }

    [DataContract]
    public class Results
    {
        [DataMember]
        public List<Item> items { get; set; }
    }

    [DataContract]
    public class Item
    {
        [DataMember]
        public List<double> position { get; set; }
        [DataMember]
        public int distance { get; set; }
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public double averageRating { get; set; }
        [DataMember]
        public Category category { get; set; }
        [DataMember]
        public string icon { get; set; }
        [DataMember]
        public string vicinity { get; set; }
        [DataMember]
        public List<object> having { get; set; }
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public string href { get; set; }
        [DataMember]
        public string id { get; set; }
    }

    [DataContract]
    public class Category
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public string href { get; set; }
        [DataMember]
        public string type { get; set; }
    }
}
