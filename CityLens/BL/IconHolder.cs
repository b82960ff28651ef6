using System.Collections.Generic;
using TelmeVik.Model;

namespace Nokia.CityLens.BL
{
    /// <summary>
    /// Map category ids to application icons.
    /// </summary>
    public class IconHolder : IARIconHolder
    {
        /// <summary>
        /// A map between category ids and icons.
        /// </summary>
        private Dictionary<string, string> categoryIconMap;

        /// <summary>
        /// Initializes a new instance of the <see cref="IconHolder"/> class.
        /// </summary>
        public IconHolder()
        {
            // Caches resolved icon paths so the switch runs once per distinct category id.
            this.categoryIconMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// Maps the category name to an icon path.
        /// </summary>
        /// <param name="categoryId">Category name gathered from HOA.</param>
        /// <returns>Path to icon asset.</returns>
        public string GetIcon(string categoryId)
        {
            string iconPath = string.Empty;
            // A null categoryId throws here, before the switch is reached.
            if (this.categoryIconMap.TryGetValue(categoryId, out iconPath))
                return iconPath;

            // Several old and new taxonomy ids map to one icon, so either taxonomy resolves to the
            // same asset.
            switch (categoryId)
            {
                // The empty id is the 'All' category and shares its icon with the default branch.
                case "": // Special category for category 'All'
                    iconPath = "/Data/PoiCategoryAllSmall.png"; break;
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
                case "leisure-outdoor": // Legacy, doesn't exist in new taxonomy
                case "sports-facility-venue": // Replacement category for "leisure-outdoor" in new HOA taxonomy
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
                case "sights-museums": // Replacement category for "museum" in new HOA taxonomy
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
                case "transport": // Replacement category for "airport" and "ferry-terminal" in new HOA taxonomy
                    iconPath = "/Data/PoiCategoryTransportationSmall.png"; 
                    break;
                // Any unrecognised category gets the 'All' icon instead of failing, and that
                // result is cached like a known one.
                default:
                    iconPath = "/Data/PoiCategoryAllSmall.png"; break;
            }

            // Add is safe here only because TryGetValue just missed; two threads resolving the
            // same new id at once could both reach Add and throw on the duplicate key.
            this.categoryIconMap.Add(categoryId, iconPath);
            return iconPath;
        }
    }
}
