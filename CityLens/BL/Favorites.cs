using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Device.Location;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using DataModel = ScbeSharp.DataModel;
using ScbeSharp;
using System.Collections.ObjectModel;
using HERE.Account;
using HERE.Account.Exceptions;
using System.Windows;
using HERE.Account.Phone;
using Microsoft.Phone.Controls;
using TelmeVik.Engine;
using TelmeVik.Model;

namespace Nokia.CityLens.BL
{
    public class Favorites : IScbeService
    {
        const double boundingBoxLimit = 200;
        const int favoriteCount = 64;
        private ObservableCollection<DataModel.FavoritePlace> FavoriteItems = new ObservableCollection<DataModel.FavoritePlace>();
        /*
         * Request parameters and demand data which will be added 
         * into request processor (QueryBuilder) in AR Engine
         */
        public Dictionary<string, object> QueryDirectives { get; set; }

        private ScbeClient client;
        private TelmeVik.Engine.IAREngine arEngine;
        private POIItem lastPOIItem;
        private bool initialized = false;
        private enum PendingAction
        {
            None,
            Add,
            Delete
        };
        private IconHolder categoryIconHolder;
        private PendingAction pendingAction;
        /*
        * Raise event so that MainPage could set page state
        */
        public event FavoriteEventHandler StatusChanged;

        /// <summary>
        /// Checks that we are either with HERE, or Nokia China
        /// </summary>
        private bool IsHereAuthenticated()
        {
            return App.IsChinaVariant() || AccountManager.AccountService.IsSignedInWithValidToken;
        }

        /*
        * Simple constructor, do not care about errors there
        */
        public Favorites()
        {
            ScbeEnvironment env;
#if PUBLISH_LIVE
            env = ScbeEnvironment.Publish;
#else

            env = ScbeEnvironment.Beta;
#endif
            this.client = new ScbeClient(env);
            this.arEngine = TelmeVik.Engine.AREngine.DefaultInstance;

            this.categoryIconHolder = new IconHolder();

            this.lastSyncTask = Task.FromResult<object>(null);
        }

        public async void InitilizeAccount()
        {
            if(!App.IsChinaVariant())
            {
                // Try to silently signing in as late as possible in the app's life
                await SilentSignToHoaAsync();
            }

            AccountManager.AccountService.AccountChanged += this.OnAccountChanged;
            AccountManager.AccountService.SignedIn += this.OnSignedIn;

            IAccount account;
            if (App.IsChinaVariant())
            {
                account = await AccountManager.GetChinaOfflineUserAccount();
            }
            else
            {
                account = AccountManager.AccountService.SignedInAccount;
            }
            
            this.SetAccount(account?.UserId, account?.Token, account?.UserCountry);
            App.IsSignedIn = account != null;
            this.initialized = true;
            this.Synchronize();
        }

        /// <summary>
        /// When user signs in, clear existing favorites and do sync
        /// </summary>
        private void OnSignedIn(object sender, SignInType signInType)
        {
            FavoriteItems.Clear();
            Synchronize();
        }

        /// <summary>
        /// Returns a task which completes once all synchronization tasks have completed, or immediately if a synchronization task wasn't in progress
        /// </summary>
        private Task lastSyncTask;
        public Task WaitOngoingSynchronizationCompletedAsync(CancellationToken cancellationToken)
        {
            return lastSyncTask;
        }

        public void ResetLastSyncTime()
        {
            if (client == null)
            {
                return;
            }
            client.UpdateLastSyncTimeLocal<DataModel.FavoritePlace>(0);
            client.UpdateLastSyncTimeLocal<DataModel.Collection>(0);
        }

        /// <summary>
        /// Tries to do a silent sign in to HOA in case if we are an Nokia account, only to get POI to work properly
        /// Logic behind, we are missing access token to POI api, so we have signed in via OAuth to fix this
        /// </summary>
        private async Task SilentSignToHoaAsync()
        {
            try
            {
                //Do silent sign-in first and continue only when done
                await AccountManager.AccountService.SilentSignInAsync();
            }
            catch (TermsAcceptanceRequiredException)
            {
                //If ToU not accepted ignore that...SignIn will handle it
            }
            catch (RefreshTokenExpiredException e)
            {
                //RefreshToken isn't valid anymore, we need to ask a new one 
                AccountManager.HandleStartupSilentSignInRefreshTokenExpired(e, Application.Current.RootVisual as PhoneApplicationFrame);
            }
            catch (NotSignedInException)
            {
                //Throws if not sign-in exists nothing to do
            }
            catch (NetworkException)
            {
                //If no network, we continue with older stored token,
                //and synchronize will then handle 401 by doing new sign in if needed
            }
            catch (EmbargoedCountryException)
            {
                //Do nothing, Do not throw because if we throw a winphone assumes we have a crash immeadiately
            }
            catch (Exception)
            {
                //Catch all, do not throw because if we throw a winphone assumes we have a crash immeadiately
            }
        }

        public void OnAccountChanged(object sender, IAccount account)
        {
            this.SetAccount(account?.UserId, account?.Token, account?.UserCountry);

            if (account == null)
            {
                FavoriteItems.Clear();
            }
            App.IsSignedIn = account == null ? false : true;
            if (account != null && pendingAction != PendingAction.None)
            {
                DoPendingAction();
            }
        }

        private void SetAccount(string userId, string token, string country)
        {
            if (!string.IsNullOrEmpty(userId))
            {
                this.client.UserId = userId;
                this.client.BearerToken = token;
                this.client.UserCountry = country;
            }
            else
            {
                this.client.UserId = null;
            }
        }

        private void DoPendingAction()
        {
            if (IsHereAuthenticated())
            {
                switch (this.pendingAction)
                {
                    case PendingAction.Add:
                        this.AddFavourite(this.lastPOIItem);
                        break;

                    case PendingAction.Delete:
                        this.RemoveFavourite(this.lastPOIItem);
                        break;
                }
            }
            this.pendingAction = PendingAction.None;
        }

        private static string GetServiceName()
        {
            return "CityLens";
        }

        private static string GetCustomerKey()
        {
            return Utility.Date1 + AppConstants.Time1;
        }

        private static string GetCustomerSecret()
        {
            return Utility.Date2 + AppConstants.Time2;
        }

        public bool GetFavorites(Action onCompleted = null)
        {
            if (!initialized)
            {
                if (onCompleted != null)
                {
                    onCompleted();
                }
                return true;
            }
            // Get all locally available data first, and then start synchronize if possible
            this.client.RetrieveAll<DataModel.FavoritePlace>(response =>
            {
                if (response.Status == ScbeResponseStatus.Success)
                {
                    foreach (DataModel.FavoritePlace fav in response.Data)
                    {
                        if (!FavoriteItems.Contains(fav))
                        {
                            if (fav.location != null)
                            {
                                FavoriteItems.Add(fav);
                            }
                        }
                    }
                }

                this.LogScbeStatus(response, "retrieveAllFavorites");

                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.GetFavourites, "ScbeResponseStatus", response.Status.ToString());
            }, OperationScope.Local);

            // In China, only sync locally, because server can't do the scbe upversioning
            if (App.IsChinaVariant())
            {
                HandleScbeRetrievalCompleted();
                if (onCompleted != null)
                {
                    onCompleted();
                }
                return true;
            }

            // If sync process is already on-going, then skip
            if (this.client.IsSynchronizing)
            {
                if (onCompleted != null)
                {
                    onCompleted();
                }
                return true;
            }

            // Always try to synchronize with scbe and then do UI update if needed
            this.SynchronizeFromScbe<DataModel.FavoritePlace>(true, response =>
            {
                try
                {
                    foreach (DataModel.FavoritePlace fav in response.New)
                    {
                        if (!FavoriteItems.Contains(fav))
                        {
                            if (fav.location != null)
                            {
                                FavoriteItems.Add(fav);
                            }
                        }
                    }
                    foreach (DataModel.FavoritePlace fav in response.Deleted)
                    {
                        if (FavoriteItems.Contains(fav))
                        {
                            FavoriteItems.Remove(fav);
                        }
                    }

                    HandleScbeRetrievalCompleted();
                    this.LogScbeStatus(response, "syncFavorites");
                }
                finally
                {
                    if(onCompleted != null)
                    {
                        onCompleted();
                    }
                }
            });

            return true;
        }

        /// <summary>
        /// Synchronize some scbe object from scbe location to the client
        /// </summary>
        /// <typeparam name="T">Object type, which do inherit ScbeObject</typeparam>
        /// <param name="refreshAccessTokenIfNeeded">token sign in will be re-done if needed to get up-2-date data</param>
        private void SynchronizeFromScbe<T>(bool refreshAccessTokenIfNeeded, Action<ScbeSynchronizeResponse<T>> callback) where T : DataModel.ScbeObject, new()
        {
            //Do not attempt to synchronize if we are not authenticated with tunnistus-backend
            if (!AccountManager.AccountService.IsSignedInWithValidToken) { callback(new ScbeSynchronizeResponse<T>()); return; }

            this.client.Synchronize<T>(async response =>
            {
                if (response.Status == ScbeResponseStatus.Authentication && response.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized && refreshAccessTokenIfNeeded)
                {
                    bool bNewToken = false;
                    try
                    {
                        await AccountManager.AccountService.SilentSignInAsync();
                        bNewToken = true;
                    }
                    catch (Exception)
                    {
                        //If we fail, we will get new token after next sync due to 401
                    }
                    if (bNewToken)
                    {
                        SynchronizeFromScbe<T>(false, callback);
                    }
                    else
                    {
                        callback(response);
                    }
                }
                else
                {
                    callback(response);
                }
            });
        }

        /// <summary>
        /// Fires an event if favorite list comes empty
        /// </summary>
        public void CheckFavoritesAvailable()
        {
            if (this.FavoriteItems.Count == 0 && client.UserId == null)
            {
                if (StatusChanged != null)
                {
                    this.StatusChanged(FavoriteStatus.NoFavoritesFound);
                }
            }
        }

        /// <summary>
        /// Collects all available scbe objects into desired format
        /// and updates client
        /// </summary>
        private void HandleScbeRetrievalCompleted()
        {

            //Clear the mapping of locally created ids
            App.FavPlaceIds = new Dictionary<string, int>();

            if (FavoriteItems.Count == 0)
            {
                if (StatusChanged != null)
                {
                    this.StatusChanged(FavoriteStatus.NoFavoritesFound);
                }
                return;
            }

            ObservableCollection<DataModel.FavoritePlace> allFavsAvailable = new ObservableCollection<DataModel.FavoritePlace>();
            //For some reason, one occurrence is reporting null location even if proper GPS coordinates are already recognized
            if(this.arEngine.Location != null)
            {
                // Get the bounding box around our current location
                GeoCoordinate[] boundingBox = Utility.GetBoundingBox(this.arEngine.Location, boundingBoxLimit);
                foreach (DataModel.FavoritePlace fav in FavoriteItems)
                {
                    // Filter out favorites without position
                    if (fav.location == null || fav.location.position == null)
                    {
                        continue;
                    }

                    if (fav.location.position.latitude > boundingBox[0].Latitude &&
                        fav.location.position.latitude < boundingBox[1].Latitude &&
                        fav.location.position.longitude > boundingBox[0].Longitude &&
                        fav.location.position.longitude < boundingBox[1].Longitude)
                    {
                        allFavsAvailable.Add(fav);
                        fav.attribution = this.arEngine.Location.GetDistanceTo(new GeoCoordinate(fav.location.position.latitude, fav.location.position.longitude)).ToString("000,000,000,000");
                    }
                }
            }

            if (allFavsAvailable.Count == 0)
            {
                if (StatusChanged != null)
                {
                    this.StatusChanged(FavoriteStatus.NoFavoritesFound);
                }
                return;
            }

            if (allFavsAvailable.Count > favoriteCount)
            {
                this.FavoriteItems = new ObservableCollection<DataModel.FavoritePlace>(
                    new ObservableCollection<DataModel.FavoritePlace>(allFavsAvailable.OrderBy(i => { return i.attribution; })).Take(favoriteCount));
            }
            else
            {
                this.FavoriteItems = allFavsAvailable;
            }

            Collection<ARItem> markers = new Collection<ARItem>();
            foreach (DataModel.FavoritePlace fav in FavoriteItems)
            {
                if ((fav.placesId == null || !App.FavPlaceIds.ContainsKey(fav.placesId)))
                {
                    POIItem poiItem = CreatePOIItemFromFavorite(fav);

                    if (poiItem != null)
                    {
                        markers.Add(poiItem);
                    }
                }
            }

            if (App.SelectedCategory == Categories.Favorites)
            {
                AREngine.DefaultInstance.SetItemList(markers, this.QueryDirectives);
            }

            if (StatusChanged != null)
            {
                this.StatusChanged(FavoriteStatus.CollectionUpdated);
            }
        }

        /// <summary>
        /// If not otherwise stated, synchronize local state with scbe server
        /// </summary>
        private async void Synchronize()
        {
            await this.SynchronizeAsync();
        }
        private async Task SynchronizeAsync()
        {
            if (this.client.IsSynchronizing)
            {
                return;
            }
            var tcs = new TaskCompletionSource<object>();
            // assign the last sync task to the task which the caller can wait on
            lastSyncTask = tcs.Task;

            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                GetFavorites(delegate
                {
                    if (!tcs.Task.IsCompleted)
                    {
                        tcs.TrySetResult(null);
                    }
                });
            });

            await tcs.Task;
        }

        /// <summary>
        /// Constructs PoiItem from favorite description
        /// </summary>
        /// <param name="fav">Place object from scbe</param>
        /// <returns>New POIItem or null</returns>
        private POIItem CreatePOIItemFromFavorite(DataModel.FavoritePlace fav)
        {
            string id = string.Empty;
            POIItem poiItem = null;
            GeoCoordinate geoLocation = new GeoCoordinate();
            try
            {
                geoLocation.Latitude = fav.location.position.latitude;
                geoLocation.Longitude = fav.location.position.longitude;

                if (fav.placesId == string.Empty || fav.placesId == null)
                {
                    //Use scbe internal reference
                    id = fav.localId.ToString();
                }
                else
                {
                    id = fav.placesId;

                    //Store local database reference
                    App.FavPlaceIds.Add(id, fav.localId);
                }

                poiItem = new POIItem(fav.name, id, geoLocation);
                poiItem.Distance = (int)arEngine.Location.GetDistanceTo(geoLocation);
                poiItem.Address = (fav.location.address != null) ? fav.location.address.text : "";
                poiItem.CategoryId = string.Empty;

                if ((fav.categories != null) && (fav.categories[0].categoryId != null))
                    poiItem.CategoryId = fav.categories[0].categoryId;

                poiItem.Icon = this.categoryIconHolder.GetIcon(poiItem.CategoryId);
            }
            catch
            {
                //Something is wrong with the favorite place.
            }

            return poiItem;
        }

        /// <summary>
        /// Save favorite into favorites
        /// </summary>
        /// <param name="poiItem">Desired favorite</param>
        public void AddFavourite(POIItem poiItem)
        {
            if (!this.IsHereAuthenticated())
            {
                this.pendingAction = PendingAction.Add;
                this.lastPOIItem = poiItem;
                AccountManager.ShowSignIn(AccountManager.AccountService.SignedInAccount != null, Application.Current.RootVisual as PhoneApplicationFrame);
                return;
            }

            DataModel.FavoritePlace favDescription = CreateFullFavoritePlace(poiItem);
            this.client.Register<DataModel.FavoritePlace>(favDescription, response =>
            {
                if (response.Status == ScbeResponseStatus.Success)
                {
                    if (App.FavPlaceIds.ContainsKey(poiItem.Id))
                    {
                        App.FavPlaceIds[poiItem.Id] = response.Data.localId;
                    }
                    else
                    {
                        App.FavPlaceIds.Add(poiItem.Id, response.Data.localId);
                    }
                }
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.QuickPDCAddFavorite);
                if (response.Status == ScbeResponseStatus.Success && StatusChanged != null)
                {
                    StatusChanged(FavoriteStatus.FavAdded);
                }

                LogScbeStatus(response, "registerFavorite");
            }, OperationScope.Local);

            //Re-synchronize just in case we have changed state
            //before previous sync has been completed
            Synchronize();
        }

        /// <summary>
        /// Delete favorite from favorites
        /// </summary>
        /// <param name="poiItem">Desired favorite</param>
        public void RemoveFavourite(POIItem poiItem)
        {
            if (!this.IsHereAuthenticated())
            {
                this.pendingAction = PendingAction.Delete;
                this.lastPOIItem = poiItem;
                AccountManager.ShowSignIn(AccountManager.AccountService.SignedInAccount != null, Application.Current.RootVisual as PhoneApplicationFrame);
                return;
            }

            if (!App.FavPlaceIds.ContainsKey(poiItem.Id) || App.FavPlaceIds[poiItem.Id] == 0)
            {
                return;
            }
            int localId = App.FavPlaceIds[poiItem.Id];
            DataModel.FavoritePlace favForDelete = this.client.LocalScbeObject<DataModel.FavoritePlace>(localId);

            this.client.Delete<DataModel.FavoritePlace>(favForDelete, response =>
            {
                if (response.Status == ScbeResponseStatus.Success)
                {
                    if (App.FavPlaceIds.ContainsKey(poiItem.Id))
                    {
                        App.FavPlaceIds.Remove(poiItem.Id);
                    }
                }

                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.QuickPDCRemoveFavorite);
                if (StatusChanged != null)
                {
                    StatusChanged(FavoriteStatus.FavRemoved);
                }
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Favorites is a collection for the original PDC
                    this.FavoriteItems.Remove(favForDelete);
                });

                LogScbeStatus(response, "deleteFavorite");
            }, OperationScope.Local);

            //Re-synchronize just in case we have changed state
            //before previous sync has been completed
            Synchronize();
        }

        /// <summary>
        /// Create full favorite place object from POI item
        /// Actually scbe client has some auto-fill logic for
        /// fields even if they are set as null in the place object
        /// Unfortunately this auto-fill logic has too many bugs so
        /// it's best to fill all needed fields before registering
        /// new favorite
        /// </summary>
        /// <param name="poiItem">POI item</param>
        /// <returns>Place object</returns>
        private DataModel.FavoritePlace CreateFullFavoritePlace(POIItem poiItem)
        {
            DataModel.FavoritePlace favDescription = new DataModel.FavoritePlace();

            // General
            favDescription.placesId = poiItem.Id;
            favDescription.name = poiItem.Title;
            favDescription.description = poiItem.Title;
            favDescription.attribution = "";

            // Categories
            favDescription.categories = new List<DataModel.Category>();
            favDescription.categories.Add(new DataModel.Category());
            favDescription.categories[0].categoryId = poiItem.CategoryId;

            // Location
            favDescription.location = new DataModel.Location();
            favDescription.location.locationId = poiItem.Id;
            favDescription.location.text = poiItem.Title;

            // Position lat & lon
            favDescription.location.position = new DataModel.GeoCoordinate();
            favDescription.location.position.latitude = poiItem.GeoLocation.Latitude;
            favDescription.location.position.longitude = poiItem.GeoLocation.Longitude;
            favDescription.location.position.altitude = 0;
            favDescription.location.position.shift = "none";

            // Bounding box
            favDescription.location.boundingBox = new DataModel.BoundingBox();

            // Address
            favDescription.location.address = new DataModel.Address();
            favDescription.location.address.text = poiItem.Address;

            return favDescription;
        }

        #region Plugin data clean up API

        /// <summary>
        /// Resets local state and client data and
        /// synchronizes it to cloud.
        /// </summary>
        public async Task ResetLocalDataAsync(CancellationToken token)
        {
            var removeFavorites = new TaskCompletionSource<bool>();
            var removeCollections = new TaskCompletionSource<bool>();
            client.DeleteUserData<DataModel.FavoritePlace>(scbeResponse =>
            {
                removeFavorites.SetResult(scbeResponse.Status == ScbeSharp.ScbeResponseStatus.Success);
                this.LogScbeStatus(scbeResponse, "deleteUserDataFavorites");
            }, OperationScope.Local);
            client.DeleteUserData<DataModel.Collection>(scbeResponse =>
            {
                removeCollections.SetResult(scbeResponse.Status == ScbeSharp.ScbeResponseStatus.Success);
                this.LogScbeStatus(scbeResponse, "deleteUserDataCollections");
            }, OperationScope.Local);

            await Task.WhenAll(removeFavorites.Task, removeCollections.Task);
            FavoriteItems.Clear();
        }

        /// <summary>
        /// Request to try to cancel task when the cancellation token is request
        /// and exception is raised.
        /// </summary>
        public async Task SynchronizeAsync(CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancelled.SetCanceled()))
            {
                await Task.WhenAny(SynchronizeAsync(), cancelled.Task);
            }
        }

        #endregion

        private void LogScbeStatus(ScbeSharp.ScbeResponseBase response, string scbeOperation)
        {
            if (response.Status != ScbeSharp.ScbeResponseStatus.Success)
            {
                LogScbeError(response, scbeOperation);
            }
        }

        private void LogScbeError(ScbeSharp.ScbeResponseBase response, string scbeOperation)
        {
            var parameters = new Dictionary<string, string>
            {
                {"Status", response.Status.ToString()},
                {"ErrorMessage", response.ErrorMessage},
                {"HttpStatusCode", response.HttpStatusCode.ToString()},
                {"ServerErrorCode", response.ServerErrorCode},
                {"ServerErrorMessage", response.ServerErrorMessage},
                {"Operation", scbeOperation}
            };

            if (response.ErrorException != null)
            {
                // might be sensitive contents..
                parameters.Add("ErrorException", response.ErrorException.ToString());
            }

            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.ScbeError, parameters);
        }
    }
}
