/*
 * Deserializes a places JSON response and builds one POIItem per entry in results.items, with its
 * title, id, position, rating, distance, category, address and icon. Query directives can replace
 * the icon holder, set one icon path for every item, or set AvoidGrouping. These choices are
 * stored in the properties, so they carry over to later calls that pass no directives.
 */
namespace TelmeVik.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using TelmeVik.Model;

    /// <summary>
    /// Turns a places JSON response ("results.items") into POIItems, applying the query
    /// directives CategoyIconHolder, CategoryIconPath and AvoidGrouping.
    /// </summary>
    public class ItemListParserJSON
    {
        /// <summary>
        /// Data contract of the response: only the item list is read.
        /// </summary>
        [DataContract]
        private class Response
        {
            [DataMember]
            public Results results { get; set; }
        }

        [DataContract]
        private class Results
        {
            [DataMember]
            public List<Item> items { get; set; }
        }

        public bool AvoidGrouping { get; set; }

        public IARIconHolder CategoyIconHolder { get; set; }

        public string CategoryIconPath { get; set; }

        public ItemListParserJSON()
        {
            CategoyIconHolder = new ARSimpleIconHolder();
        }

        /// <summary>
        /// Parses the response stream; a stream that is not such JSON throws.
        /// </summary>
        public Collection<ARItem> ParseText(Stream jsonStream, Dictionary<string, object> queryDirectives = null)
        {
            Response response = (Response)new DataContractJsonSerializer(typeof(Response)).ReadObject(jsonStream);
            // The parser closes the caller's stream once it is read, so the stream cannot be
            // reused afterwards.
            jsonStream.Close();
            if (queryDirectives != null && queryDirectives.ContainsKey("CategoyIconHolder"))
            {
                CategoryIconPath = null;
                CategoyIconHolder = queryDirectives["CategoyIconHolder"] as IARIconHolder;
            }

            // When both icon directives are given, this check runs second, so the fixed path wins
            // and the holder given by CategoyIconHolder is replaced by a new simple holder.
            if (queryDirectives != null && queryDirectives.ContainsKey("CategoryIconPath"))
            {
                CategoyIconHolder = new ARSimpleIconHolder();
                CategoryIconPath = queryDirectives["CategoryIconPath"].ToString();
            }

            if (queryDirectives != null && queryDirectives.ContainsKey("AvoidGrouping"))
            {
                AvoidGrouping = (bool)queryDirectives["AvoidGrouping"];
            }

            Collection<ARItem> items = new Collection<ARItem>();
            foreach (Item item in response.results.items)
            {
                // position is read as latitude first, then longitude, because the GeoCoordinate
                // constructor takes them in that order.
                POIItem poi = new POIItem(item.title, item.id, new GeoCoordinate(item.position[0], item.position[1]), item.averageRating);
                poi.Distance = item.distance;
                poi.AvoidGrouping = AvoidGrouping;
                poi.CategoryId = item.category == null ? null : item.category.id;
                poi.Address = item.vicinity;
                // A null or empty path falls back to the holder's icon for the category id, which
                // is null for items without a category.
                poi.Icon = String.IsNullOrEmpty(CategoryIconPath) ? CategoyIconHolder.GetIcon(poi.CategoryId) : CategoryIconPath;
                items.Add(poi);
            }

            return items;
        }
    }
}
