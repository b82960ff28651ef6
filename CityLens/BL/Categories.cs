/*
 * Names the categories the business layer uses; None, listed first, is the zero default.
 */
namespace Nokia.CityLens.BL
{
    public enum Categories
    {
        None,
        Search,
        Food,
        Hotels,
        Business,
        Shopping,
        Sights,
        Entertainment,
        Transportation,
        Famous,
        Favorites,
        All,
        SharedFile
    } 
}
