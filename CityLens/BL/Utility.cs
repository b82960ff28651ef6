namespace Nokia.CityLens.BL
{
    using System;
    using System.Collections.Generic;
    using System.Device.Location;
    using System.Windows;
    using Windows.System;

    /// <summary>
    /// Helpers shared by the pages and the business logic: the hub's categories, icons, theme and
    /// place-details launch.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Sizes of the category icons.
        /// </summary>
        public enum CategoryIconSize
        {
            Small,
            Normal,
            Large
        }

        /// <summary>
        /// Parts of the sync service's customer key and secret (see AppConstants).
        /// </summary>
        public const string Date1 = "";
        public const string Date2 = "";

        /// <summary>
        /// Gets or sets when the application was started.
        /// </summary>
        public static DateTime AppStartTime { get; set; }

        /// <summary>
        /// Gets the time since the application was started.
        /// </summary>
        public static TimeSpan TimeSinceStartup
        {
            get { return DateTime.Now - AppStartTime; }
        }

        /// <summary>
        /// Gets a new map of the hub's categories, in the hub's order, each selected zero times.
        /// </summary>
        public static Dictionary<Categories, int> DefaultCategories
        {
            get
            {
                Dictionary<Categories, int> categories = new Dictionary<Categories, int>();
                foreach (Categories category in new[] { Categories.Food, Categories.Sights, Categories.Shopping, Categories.Hotels, Categories.Entertainment, Categories.Transportation, Categories.Famous, Categories.Favorites, Categories.All })
                {
                    categories.Add(category, 0);
                }

                return categories;
            }
        }

        /// <summary>
        /// Categories whose places are shown one by one, never grouped.
        /// </summary>
        public static readonly List<Categories> NonGroupingCategories = new List<Categories> { Categories.Famous, Categories.Favorites };

        /// <summary>
        /// Categories whose places are shown even behind buildings.
        /// </summary>
        public static readonly List<Categories> NonOccludingCategories = new List<Categories> { Categories.Famous };

        /// <summary>
        /// The name of the category for logs.
        /// </summary>
        public static string CategoryName(Categories category)
        {
            return category.ToString();
        }

        /// <summary>
        /// Path of the category's icon, e.g. "/Data/PoiCategoryFoodSmall.png".
        /// </summary>
        public static string categoryIconPath(Categories category, CategoryIconSize size = CategoryIconSize.Normal)
        {
            string name = category == Categories.Hotels ? "Hotel" : category.ToString();
            return "/Data/PoiCategory" + name + (size == CategoryIconSize.Normal ? string.Empty : size.ToString()) + ".png";
        }

        /// <summary>
        /// Whether the phone's theme is dark, from the resources (or the application's).
        /// </summary>
        public static bool IsDarkTheme(ResourceDictionary resources)
        {
            object visibility = resources["PhoneDarkThemeVisibility"] ?? Application.Current.Resources["PhoneDarkThemeVisibility"];
            return Visibility.Visible.Equals(visibility);
        }

        /// <summary>
        /// South-west and north-east corners of the box reaching the distance (km) from the center.
        /// </summary>
        public static GeoCoordinate[] GetBoundingBox(GeoCoordinate center, double distance)
        {
            double latitudeDelta = distance / 111.32;
            double longitudeDelta = latitudeDelta / Math.Cos(center.Latitude * Math.PI / 180);
            return new[]
            {
                new GeoCoordinate(Math.Max(center.Latitude - latitudeDelta, -90), center.Longitude - longitudeDelta),
                new GeoCoordinate(Math.Min(center.Latitude + latitudeDelta, 90), center.Longitude + longitudeDelta)
            };
        }

        /// <summary>
        /// Opens the place's details in the phone's places application.
        /// </summary>
        public static async void LaunchFullPDCPage(string placeId)
        {
            App.PDCLaunched = true;
            await Launcher.LaunchUriAsync(new Uri("places://v1.0/?placeId=" + placeId));
        }

        /// <summary>
        /// Opens the details of the position in the phone's places application.
        /// </summary>
        public static async void LaunchFullPDCPage(GeoCoordinate position)
        {
            App.PDCLaunched = true;
            await Launcher.LaunchUriAsync(new Uri(string.Format(System.Globalization.CultureInfo.InvariantCulture, "places://v1.0/?latlon={0},{1}", position.Latitude, position.Longitude)));
        }
    }
}
