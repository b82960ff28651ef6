/*
 * Maps a place category id to a bundled small icon path and remembers each answer, so a repeated
 * id is found in the map instead of going through the switch again. Several ids share one icon,
 * and unknown ids fall back to the general icon.
 */
using System.Collections.Generic;

namespace CityLensLiveTilesAgent
{
    public class IconHolder : IARIconHolder
    {
        /// <summary>
        /// Holds the ids already resolved; it only grows, by one entry for each distinct id passed
        /// to GetIcon.
        /// </summary>
        private Dictionary<string, string> categoryIconMap; 

        public IconHolder()
            : base()
        {
            categoryIconMap = new Dictionary<string, string>();
        }

        public string GetIcon(string categoryId)
        {
            string iconPath = string.Empty;
            // A hit returns at once. A null id makes TryGetValue throw ArgumentNullException
            // before any mapping is tried.
            if (categoryIconMap.TryGetValue(categoryId, out iconPath))
            {
                return iconPath;
            }

            switch (categoryId)
            {
                // The empty id gets the same icon as the default branch, so a caller with no
                // category still receives a path.
                case "":
                    iconPath = "/Data/PoiCategoryAllSmall.png";
                    break;

                case "hotel":
                case "accommodation":
                    iconPath = "/Data/PoiCategoryHotelSmall.png";
                    break;

                case "restaurant":
                case "bar-pub":
                case "snacks-fast-food":
                case "food-drink":
                case "coffee-tea":
                    iconPath = "/Data/PoiCategoryFoodSmall.png";
                    break;

                case "dance-night-club":
                case "theatre-music-culture":
                case "cinema":
                case "recreation":
                case "amusement-holiday-park":
                case "leisure-outdoor":
                case "sports-facility-venue":
                    iconPath = "/Data/PoiCategoryEntertainmentSmall.png";
                    break;

                case "shop":
                case "shopping":
                case "clothing-accessories-shop":
                case "pharmacy":
                case "electronics-shop":
                case "hardware-house-garden-shop":
                case "mall":
                case "department-store":
                    iconPath = "/Data/PoiCategoryShoppingSmall.png";
                    break;

                case "landmark-attraction":
                case "religious-place":
                case "museum":
                case "sights-museums":
                case "street-square":
                case "city-town-village":
                    iconPath = "/Data/PoiCategorySightsSmall.png";
                    break;

                case "famous":
                    iconPath = "/Data/PoiCategoryFamousSmall.png";
                    break;

                case "public-transport":
                case "airport":
                case "ferry-terminal":
                case "transport":
                    iconPath = "/Data/PoiCategoryTransportationSmall.png";
                    break;

                default:
                    iconPath = "/Data/PoiCategoryAllSmall.png";
                    break;
            }

            // This is reached only on a cache miss, so in a single-threaded call Add never meets
            // an existing key. For example, "cinema" stores the entertainment icon here, and the
            // next "cinema" is answered from the map.
            categoryIconMap.Add(categoryId, iconPath);

            return iconPath;
        }
    }
}
