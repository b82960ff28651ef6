namespace Nokia.CityLens.BL
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Text.Json;
    using TelmeVik.Model;

    /// <summary>
    /// Asks the places service for the places of a category (explore) or of the search text
    /// (search) around a position, and turns its JSON answer into POIItems.
    /// </summary>
    public class NokiaPlacesContentProvider
    {
        /// <summary>
        /// The places service's category ids of each category; a category missing here asks for
        /// every category.
        /// </summary>
        private static readonly Dictionary<Categories, string> categoryIds = new Dictionary<Categories, string>
        {
            { Categories.Food, "restaurant,coffee-tea,bar-pub,snacks-fast-food" },
            { Categories.Hotels, "hotel,accommodation" },
            { Categories.Business, "business-services" },
            { Categories.Shopping, "shop,clothing-accessories-shop,pharmacy,department-store,electronics-shop" },
            { Categories.Sights, "landmark-attraction,religious-place,street-square,museum" },
            { Categories.Entertainment, "theatre-music-culture,cinema,dance-night-club" },
            { Categories.Transportation, "public-transport" }
        };

        private Dictionary<string, object> queryDirectives;

        private IconHolder iconHolder = new IconHolder();

        /// <summary>
        /// Gets the last answer read by Stream2String.
        /// </summary>
        public string ResponseString { get; private set; }

        /// <summary>
        /// Gets the city of the position of the last parsed answer, or null.
        /// </summary>
        public string CityName { get; private set; }

        /// <summary>
        /// The request for the places of the category (for Search: of App.SearchText) around the location.
        /// </summary>
        public WebRequest CreateWebRequest(GeoCoordinate location, Categories category)
        {
            string url = string.Format(CultureInfo.InvariantCulture, "{0}at={1},{2}&size={3}",
                AppSettings.GetSetting(category == Categories.Search ? "Places_baseUrlForSearch" : "Places_baseUrlForExplore"),
                location.Latitude, location.Longitude, AppSettings.GetSetting("Places_size"));
            if (category == Categories.Search)
            {
                url += "&q=" + Uri.EscapeDataString(App.SearchText);
            }
            else if (categoryIds.ContainsKey(category))
            {
                url += "&cat=" + categoryIds[category];
            }

            WebRequest request = WebRequest.Create(url);
            request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
            request.Headers[HttpRequestHeader.AcceptLanguage] = CultureInfo.CurrentUICulture.ToString();
            return request;
        }

        /// <summary>
        /// Reads the answer's text, unzipping it when the headers say gzip.
        /// </summary>
        public string Stream2String(Stream stream, WebHeaderCollection headers)
        {
            if (headers[HttpResponseHeader.ContentEncoding] == "gzip")
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
            }

            using (StreamReader reader = new StreamReader(stream))
            {
                this.ResponseString = reader.ReadToEnd();
            }

            return this.ResponseString;
        }

        /// <summary>
        /// Sets the directives (CategoryIconPath, AvoidGrouping) the next Parse honours.
        /// </summary>
        public void SetQueryDirectives(Dictionary<string, object> queryDirectives)
        {
            this.queryDirectives = queryDirectives ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// The places of the answer, nearest first as the service sends them; null when the
        /// answer is not places JSON.
        /// </summary>
        public Collection<ARItem> Parse(string data)
        {
            this.CityName = null;
            Collection<ARItem> items = new Collection<ARItem>();
            try
            {
                using (JsonDocument document = JsonDocument.Parse(data))
                {
                    JsonElement root = document.RootElement, location, address, city;
                    if (root.TryGetProperty("search", out location) && location.TryGetProperty("location", out location)
                        && location.TryGetProperty("address", out address) && address.TryGetProperty("city", out city))
                    {
                        this.CityName = city.GetString();
                    }

                    foreach (JsonElement item in root.GetProperty("results").GetProperty("items").EnumerateArray())
                    {
                        JsonElement position = item.GetProperty("position"), rating, vicinity;
                        string categoryId = item.GetProperty("category").GetProperty("id").GetString();
                        POIItem poi = new POIItem(item.GetProperty("title").GetString(), item.GetProperty("id").GetString(),
                            new GeoCoordinate(position[0].GetDouble(), position[1].GetDouble()),
                            item.TryGetProperty("averageRating", out rating) ? rating.GetDouble() : 0.0);
                        poi.Distance = item.GetProperty("distance").GetInt32();
                        poi.Address = item.TryGetProperty("vicinity", out vicinity) ? vicinity.GetString() : string.Empty;
                        poi.CategoryId = categoryId;
                        poi.Icon = this.queryDirectives != null && this.queryDirectives.ContainsKey("CategoryIconPath")
                            ? (string)this.queryDirectives["CategoryIconPath"] : this.iconHolder.GetIcon(categoryId);
                        poi.AvoidGrouping = this.queryDirectives != null && this.queryDirectives.ContainsKey("AvoidGrouping");
                        items.Add(poi);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return items;
        }
    }
}
