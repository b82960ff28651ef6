/*
 * Runs one favourite through the app after a launch. It waits for the start-up sync, adds a place,
 * lists it into the engine, then removes it twice and lists again. Along the way it checks the
 * statuses Favorites reports and the engine's items.
 */
namespace CityLens.Tests
{
    using System.Collections.Generic;
    using System.Device.Location;
    using System.Linq;
    using Nokia.CityLens;
    using Nokia.CityLens.BL;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using Xunit;

    /// <summary>Favourites added, listed and removed through Favorites, kept by the sync stand-in.</summary>
    public class FavoritesTests
    {
        [Fact]
        public void AddListAndRemoveAFavourite()
        {
            Phone.Launch();
            // the sync started at launch, while no one is signed in, completes
            System.Threading.Tasks.Task sync = App.Favorite.WaitOngoingSynchronizationCompletedAsync(default);
            Phone.Pump(() => sync.IsCompleted);
            Assert.True(sync.IsCompleted);
            AREngine.DefaultInstance.Location = new GeoCoordinate(52.51710, 13.38500);
            App.SelectedCategory = Categories.Favorites;
            Favorites favorites = App.Favorite;
            favorites.QueryDirectives = new Dictionary<string, object>();
            List<FavoriteStatus> told = new List<FavoriteStatus>();
            favorites.StatusChanged += told.Add;
            POIItem place = new POIItem("Linden Hotel", "p09", new GeoCoordinate(52.5174, 13.3825)) { CategoryId = "hotel", Address = "Unter den Linden 44" };

            favorites.AddFavourite(place);
            Assert.Contains(FavoriteStatus.FavAdded, told);
            Assert.True(App.FavPlaceIds.ContainsKey("p09"));
            bool listed = false;
            // Listing completes later through the callback, so Pump runs the UI queue until the
            // callback has set the flag.
            favorites.GetFavorites(() => listed = true);
            Phone.Pump(() => listed);
            Assert.Equal("Linden Hotel", AREngine.DefaultInstance.ARItems.Cast<POIItem>().Single().Title);

            favorites.RemoveFavourite(place);
            Assert.Contains(FavoriteStatus.FavRemoved, told);
            // A second removal of the same place must not throw.
            favorites.RemoveFavourite(place);
            listed = false;
            favorites.GetFavorites(() => listed = true);
            Phone.Pump(() => listed);
            // With the only favourite gone, listing ends with NoFavoritesFound as the last status.
            Assert.Equal(FavoriteStatus.NoFavoritesFound, told.Last());
        }
    }
}
