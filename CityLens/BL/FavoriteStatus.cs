/*
 * Gives favorites and login outcomes fixed numeric values, plus a delegate that passes one outcome
 * to listeners.
 */
namespace Nokia.CityLens.BL
{
    public enum FavoriteStatus
    {
        NoFavoritesFound = 0,
        LoginSuccess = 1,
        LoginError = 2,
        LoginCancelled = 3,
        CollectionUpdated = 4,
        FavAdded=5,
        FavRemoved=6
    }

    public delegate void FavoriteEventHandler(FavoriteStatus status);
}
