/*
 * Fetches points of interest for the selected category and hands them to the AR engine, reporting
 * the outcome through FetchCompleted. GetPOIList checks the network and the cache setting and
 * rejects requests it cannot serve. It then takes its data from one of four sources: a shared file
 * copied into local storage, a bundled resource, a cached response kept in app settings, or an
 * HTTP request. The server path starts a one-shot timeout timer, and ReadPOIFetcherResponse
 * handles the reply on a callback thread; the timer and the callback coordinate through timedOut.
 * After a successful result, a background worker can prefetch the remaining categories into the
 * same settings cache, keyed by the category name.
 */
namespace Nokia.CityLens.BL
{
    using Microsoft.Phone.Net.NetworkInformation;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Device.Location;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Resources;
    using Windows.Phone.Storage.SharedAccess;
    using Windows.Storage;


    public class POIFetcher
    {
        /// <summary>
        /// Raised with an ARErrors code; every call in this class passes null as the second
        /// argument.
        /// </summary>
        public event FetchCompletionHandler FetchCompleted;
        public event NetworkStateHandler NetworkNotAvailable;
        public event NetworkStateHandler DownloadStarted;
        /// <summary>
        /// Set when a fetch starts, and GetPOIList refuses a new fetch while it is true. Local
        /// sources clear it in GetPOIList; the server path clears it in ReadPOIFetcherResponse,
        /// unless that method starts a retry.
        /// </summary>
        public bool isDownloadInProgress { get; set; }
        /// <summary>
        /// Static, so it totals over all instances. It adds the character length of each parsed
        /// foreground server response; background prefetches are not counted.
        /// </summary>
        public static int TotalBandwidthUtilization { get; private set; }
        public string RecentErrMsg { get; set; }
        private bool cacheOn = true;
        private GeoCoordinate currentLocation;
        private WebRequest webRequest;
        /// <summary>
        /// Kept for the server callback, which passes it to the provider and to the AR engine.
        /// </summary>
        private Dictionary<string, Object> queryDirectives;
        private bool avoidGrouping;
        /// <summary>
        /// Starts false, so the first GetPOIList runs a full check. CheckNetworkAvailability
        /// updates it, including on network address change events.
        /// </summary>
        private bool isNetworkAvailable;
        /// <summary>
        /// Shared by tmr_Tick and ReadPOIFetcherResponse: whichever of the two runs first sets it,
        /// and the other then leaves the request alone.
        /// </summary>
        private bool timedOut;
        private Timer tmr;
        /// <summary>
        /// The category the background prefetch is currently requesting.
        /// </summary>
        private Categories fetchCategory;
        private BackgroundWorker bw;
        /// <summary>
        /// Builds and parses foreground requests; bw_DoWork uses its own provider instance.
        /// </summary>
        private NokiaPlacesContentProvider poiProvider;
        public POIFetcher()
        {
            this.isDownloadInProgress = false;
            if (AppSettings.GetSetting<bool>("Cache_enabled"))
            {
                cacheOn = true;
            }
            else
            {
                cacheOn = false;
            }
            // Keeps isNetworkAvailable in step with connectivity changes between fetches.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += this.OnNetworkChange;
            bw = new BackgroundWorker();
            bw.DoWork += bw_DoWork;
            bw.WorkerSupportsCancellation = true;
            poiProvider = new NokiaPlacesContentProvider();
        }
        /// <summary>
        /// Gets the POI list.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <param name="queryDirectives">The query directives.</param>
        /// <returns></returns>
        public async Task<bool> GetPOIList(GeoCoordinate location,
                Dictionary<string, Object> queryDirectives)
        {
            // The check is repeated only when the last known state was unavailable. On failure,
            // CheckNetworkAvailability raises NetworkNotAvailable, and this method returns false.
            if (!this.isNetworkAvailable)
            {
                // just before fetching any POI, chk for n/w
                if (!CheckNetworkAvailability())
                {
                    return false;
                }
            }
            // Re-read on each call, so a change to the setting applies from the next fetch.
            if (AppSettings.GetSetting<bool>("Cache_enabled"))
            {
                this.cacheOn = true;
            }
            else
            {
                this.cacheOn = false;
            }
            // These requests return false without raising FetchCompleted: no category, a missing
            // or unknown location, or a fetch already running. A true return means a fetch was
            // attempted.
            if (App.SelectedCategory == Categories.None
                || location == null || location.IsUnknown || this.isDownloadInProgress)
            {
                return false;
            }

            this.RecentErrMsg = string.Empty;
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "Category", categoryDescription(App.SelectedCategory));
            // Set before the await on the shared file, so a second call made during that read is
            // rejected.
            this.isDownloadInProgress = true;

            this.currentLocation = location;
            this.queryDirectives = queryDirectives;
            if (this.cacheOn)
            {
                // if spot is close to the previous one, show the places from cache
                GeoCoordinate coord = AppSettings.GetSetting<GeoCoordinate>("RecentCacheLocation");
                // Moving far from where the last prefetch began wipes every cached category and
                // cancels the prefetch. The cached read below then misses and the server is asked.
                // Example: if POIFetchDistance were 500 m and the stored spot is 800 m away, the
                // cache is cleared. When no location is stored, the cache is kept.
                if ((coord != null) && (coord.GetDistanceTo(this.currentLocation) > App.POIFetchDistance))
                {
                    // place is far too previous one.. so clear the saved cache places
                    this.ClearPOICache();
                }
            }
            
            if (Utility.NonGroupingCategories.Contains(App.SelectedCategory))
            {
                this.avoidGrouping = true;                
            }
            // Stays null when no local source applies, which sends the request to the server at
            // the end.
            string data = null;
            //use the shared file if someone else has shared a data with me.
            if (App.SelectedCategory == Categories.SharedFile)
            {
                // A failure here is reported as a parse error and returns true; the server is not
                // tried instead.
                try
                {
                    data = await this.getSharedFileAsync();
                }
                catch (Exception)
                {
                    this.RecentErrMsg = "Shared file reading";
                    if (this.FetchCompleted != null)
                    {
                        this.FetchCompleted(ARErrors.Parse, null);
                    }
                    this.isDownloadInProgress = false;
                    return true;
                }
            }
            else if (App.SelectedCategory == Categories.Famous)
            {
                try
                {
                    // Bundled JSON from the application package, read synchronously.
                    Uri uri = new System.Uri("/CityLens;component/Data/famous_places2.json", UriKind.Relative);
                    var resource = Application.GetResourceStream(uri);
                    StreamReader reader = new StreamReader(resource.Stream);
                    data = reader.ReadToEnd();
                    reader.Close();
                }
                catch (Exception)
                {
                    this.FetchCompleted(ARErrors.Parse, null);
                    this.isDownloadInProgress = false;
                    this.RecentErrMsg = "Famous places parsing";
                    return true;
                }
                // Famous places come from the package, but with caching on, the other categories
                // still start prefetching in the background.
                if (this.cacheOn)
                {
                    this.PreFetchPlaces();
                }
            }
            else if (this.cacheOn)
            {
                // The raw server response saved under the category's enum name. A null value
                // (never fetched, or cleared) falls through to the server.
                data = AppSettings.GetSetting(App.SelectedCategory.ToString());
            }
            if (data != null)
            {
                // Local data is parsed the same way as a server response, and the completion is
                // raised synchronously from this method.
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.CacheRead, "Category", categoryDescription(App.SelectedCategory));
                this.poiProvider.SetQueryDirectives(queryDirectives);
                Collection<ARItem> poiList = this.poiProvider.Parse(data);

                var app = Application.Current as App;
                if (this.poiProvider.CityName != null)
                {
                    app.CityName = this.poiProvider.CityName;
                }

                // Fix for JIRA CITYLENST-76/123.
                if (poiList == null || poiList.Count < 10)
                {
                    // Data that fails to parse or yields fewer than 10 items is dropped from the
                    // cache, but it is still shown now. Example: a cached response with 7 places
                    // is displayed, and the next request for that category goes to the server.
                    AppSettings.SaveSetting(App.SelectedCategory.ToString(), null);
                }

                if (poiList == null)
                {
                    this.RecentErrMsg = "Parsing error";
                    if (this.FetchCompleted != null)
                    {
                        this.FetchCompleted(ARErrors.Parse, null);
                    }
                }
                else if (poiList.Count == 0)
                {
                    this.RecentErrMsg = "No POIs found";
                    if (this.FetchCompleted != null)
                    {
                        this.FetchCompleted(ARErrors.NoPOIfound, null);
                    }
                }
                else
                {
                    // The star update is queued on the UI dispatcher, so it can run after
                    // SetItemList and FetchCompleted.
                    this.updateARItemGraphics(poiList);
                    AREngine.DefaultInstance.SetItemList(poiList, queryDirectives);

                    if (this.FetchCompleted != null)
                    {
                        this.FetchCompleted(ARErrors.OK, null);
                    }
                }
                this.isDownloadInProgress = false;
                return true;
            }
            else
            {
                // Returns true at once; the result arrives later through ReadPOIFetcherResponse on
                // another thread.
                this.GetPOIFromServer(App.SelectedCategory);
            }
            return true;
        }

        /// <summary>
        /// Copies the file behind App.FileToken into the local folder as sharedPlaces.json,
        /// replacing any earlier copy. It then reads the whole file into one buffer sized to the
        /// stream length and decodes it as UTF-8. Exceptions propagate to GetPOIList, which reports
        /// a parse error.
        /// </summary>
        private async Task<string> getSharedFileAsync()
        {
            string filePath = "sharedPlaces.json";
            Windows.Storage.IStorageFile sharedFile =
                await SharedStorageAccessManager.CopySharedFileAsync(
                    ApplicationData.Current.LocalFolder,
                    filePath,
                    NameCollisionOption.ReplaceExisting,
                    App.FileToken);

            var sharedFolder = ApplicationData.Current.LocalFolder;

            var file = await sharedFolder.GetFileAsync(filePath);
            
            using (Stream stream = await file.OpenStreamForReadAsync())
            {
                var buffer = new byte[stream.Length];
                await stream.ReadAsync(buffer, 0, (int)stream.Length);
                return Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            }
        }
        /// <summary>
        /// Cancels the download.
        /// </summary>
        public void CancelDownload()
        {
            if (this.isDownloadInProgress)
            {
                this.webRequest.Abort();
                this.queryDirectives = null;
                this.isDownloadInProgress = false;
            }
        }

        /// <summary>
        /// Start time of the server request, used for the HttpEnd duration log.
        /// </summary>
        private System.DateTime httpBegin;
        private void GetPOIFromServer(Categories selectedCategory)
        {
            // The request is created and started before the timer is armed. timedOut is reset
            // first, so the new timer and callback pair start clean.
            this.webRequest = this.poiProvider.CreateWebRequest(this.currentLocation, selectedCategory);

            // Created without a due time, so it cannot fire until Change below.
            this.tmr = new Timer(this.tmr_Tick);
            this.timedOut = false;

            this.httpBegin = DateTime.Now;
            this.webRequest.BeginGetResponse(new AsyncCallback(this.ReadPOIFetcherResponse), this.webRequest);

            // The setting is a string in seconds, and a zero period means the timer fires once.
            // Example: "20" aborts the request 20 s after start if no response has arrived by
            // then.
            this.tmr.Change(
                    TimeSpan.FromSeconds(Convert.ToDouble(AppSettings.GetSetting<string>("Download_timeout"))),
                    TimeSpan.FromMilliseconds(0));
            this.logBearer();
            this.DownloadStarted();
        }

        // If timeout, close the connection
        private void tmr_Tick(object status)
        {
            // Runs on a thread-pool thread. Aborting completes the pending callback with a
            // WebException; that callback sees timedOut set and keeps the time-out message written
            // here.
            if (!this.timedOut)
            {
                this.timedOut = true;
                this.tmr.Dispose();
                this.webRequest.Abort();
                this.RecentErrMsg = "Network time out";
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "Abort", this.RecentErrMsg);
            }
        }

        /// <summary>
        /// Static, so the bearer is logged on the first fetch in the process and afterwards only
        /// when the Wi-Fi enabled state differs from the last logged value. IsCellular is logged as
        /// the negation of that state.
        /// </summary>
        private static bool bearerLoggedFirstTime = false;
        private static bool isWiFiBearer;
        private void logBearer()
        {
            if (bearerLoggedFirstTime == false)
            {
                isWiFiBearer = DeviceNetworkInformation.IsWiFiEnabled;
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Bearer, "IsCellular", (!isWiFiBearer).ToString());
                bearerLoggedFirstTime = true;
            }
            else
            {
                if (isWiFiBearer != DeviceNetworkInformation.IsWiFiEnabled)
                {
                    isWiFiBearer = DeviceNetworkInformation.IsWiFiEnabled;
                    HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Bearer, "IsCellular", (!isWiFiBearer).ToString());
                }
            }
        }
        
        private void PreFetchPlaces()
        {
            // Starts the worker only when it is idle, so calls made during a prefetch are ignored.
            if (bw.IsBusy != true)
            {
                bw.RunWorkerAsync();
            }
        }

        public void CancelPrefetch()
        {
            // The constructor enables cancellation, so this requests cancellation of any running
            // prefetch.
            if (bw.WorkerSupportsCancellation == true)
            {
                bw.CancelAsync();
            }
        }

        /// <summary>
        /// Runs on the worker thread. It first records the current location as RecentCacheLocation,
        /// the point GetPOIList later measures distance from. It then walks every category,
        /// skipping Search, None, Famous, Favorites and any category already cached. The first
        /// exception ends the loop for the remaining categories, and its message becomes the debug
        /// text.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            List<Categories> categoriesList
                = this.GetList<Categories>(typeof(Categories));
            WebRequest webRequest;
            HttpWebResponse webResponse = null;
            Stream responseStream = null;
            NokiaPlacesContentProvider _contentProvider
                        = new NokiaPlacesContentProvider();
            try
            {
                AppSettings.SaveSetting("RecentCacheLocation", this.currentLocation);
                for (int i = 0; i < categoriesList.Count; i++)
                {
                    fetchCategory = categoriesList[i];
                    if (fetchCategory != Categories.Search
                        && fetchCategory != Categories.None
                        && fetchCategory != Categories.Famous
                        && fetchCategory != Categories.Favorites
                        && AppSettings.GetSetting(fetchCategory.ToString()) == null)
                    {
                        webRequest = _contentProvider.CreateWebRequest(this.currentLocation, fetchCategory);
                        // The first two letters of the category name serve as progress text.
                        App.CachingCategoryDebugMessage = fetchCategory.ToString().Substring(0,2);

                        // Makes the asynchronous call blocking on this worker thread: the callback
                        // only signals, and EndGetResponse runs here.
                        AutoResetEvent waitHandle = new AutoResetEvent(false);
                        var result = webRequest.BeginGetResponse(r => 
                        {
                            waitHandle.Set();
                        }, null);
                        waitHandle.WaitOne();
                        webResponse = (HttpWebResponse)webRequest.EndGetResponse(result);
                        responseStream = webResponse.GetResponseStream();

                        string decodedString = _contentProvider.Stream2String(responseStream,webResponse.Headers);
                        webResponse.Close();
                        waitHandle.Close();
                        // Stored under the same key that GetPOIList reads cached data from.
                        AppSettings.SaveSetting(fetchCategory.ToString(), decodedString);
                        App.CachingCategoryDebugMessage = "Done";
                        App.CachedCategoriesDebugMessage += fetchCategory.ToString().Substring(0,2) + " ";
                    }
                }
            }
            catch (Exception ex)
            {
                App.CachingCategoryDebugMessage = ex.Message;
            }
        }

        /// <summary>
        /// Cancels prefetching and nulls the cached entry of every category, including ones never
        /// fetched, then clears the debug text. RecentCacheLocation is left as it was.
        /// </summary>
        public void ClearPOICache()
        {
            this.CancelPrefetch();
            List<Categories> categoriesList
                = this.GetList<Categories>(typeof(Categories));
            for (int i = 0; i < categoriesList.Count; i++)
            {
                Categories fetchCategory = categoriesList[i];
                AppSettings.SaveSetting(fetchCategory.ToString(), null);
            }
            App.CachedCategoriesDebugMessage = string.Empty;
            App.CachingCategoryDebugMessage = string.Empty;
        }
        public string GetCachedCategoriesForDebugMessage()
        {
            // Lists the names of categories with a non-null cache entry, each followed by a space.
            // Example: cached categories A and B give "A B ".
            StringBuilder sb = new StringBuilder();
            List<Categories> categoriesList
                = this.GetList<Categories>(typeof(Categories));
            for (int i = 0; i < categoriesList.Count; i++)
            {
                if (AppSettings.GetSetting(categoriesList[i].ToString()) != null)
                {
                    sb.Append(categoriesList[i].ToString()).Append(" ");
                }
            }
            return sb.ToString();
          
        }
        private List<T> GetList<T>(Type enumType)
        {
            List<T> enumValuesList = new List<T>();
            // An enum's constants are its public static literal fields. The instance field holding
            // the underlying value is not literal, so the filter leaves one entry per enum member.
            IEnumerable<FieldInfo> fields = enumType.GetFields()
                .Where(field => field.IsLiteral);
            foreach (FieldInfo field in fields)
            {                
                object value = field.GetValue(enumType);
                enumValuesList.Add((T)value);
            }
            return enumValuesList;
        }
        /// <summary>
        /// Reads the POI fetcher response.
        /// </summary>
        /// <param name="res">The res.</param>
        private void ReadPOIFetcherResponse(IAsyncResult res)
        {
            // Both times are taken on entry to the callback. ConnectionEnd therefore measures from
            // here to when the response stream was obtained, and HttpEnd measures from httpBegin
            // to here.
            DateTime httpEnd = DateTime.Now, connEnd = DateTime.Now;
            HttpWebRequest request = (HttpWebRequest)this.webRequest;
            // True when the timer aborted the request; the tick sets the time-out message itself.
            bool abortedByTimer = this.timedOut;
            // Claims completion so a later timer tick does nothing. The earlier value is kept to
            // tell a timer abort apart from other failures.
            this.timedOut = true;
            this.tmr.Dispose();
            HttpWebResponse response = null;
            Stream readStream = null;
            bool resumeDownload = false;
            DateTime downloadEnd = DateTime.MinValue;
            try
            {
                response = (HttpWebResponse)request.EndGetResponse(res);
                readStream = response.GetResponseStream();

                downloadEnd = DateTime.Now;

                this.poiProvider.SetQueryDirectives(this.queryDirectives);

                var responseText = this.poiProvider.Stream2String(readStream,response.Headers);
                Collection<ARItem> serverSide = this.poiProvider.Parse(responseText);
                TotalBandwidthUtilization += this.poiProvider.ResponseString.Length;

                var app = Application.Current as App;
                if (this.poiProvider.CityName != null)
                {
                    app.CityName = this.poiProvider.CityName;
                }

                // Search results are not cached. The raw response is saved before its contents are
                // checked; an entry that parses to fewer than 10 items is dropped when GetPOIList
                // next reads it.
                if (cacheOn && App.SelectedCategory != Categories.Search)
                {
                    AppSettings.SaveSetting(App.SelectedCategory.ToString(), this.poiProvider.ResponseString);
                }
                int minimum_pois = Convert.ToInt32(AppSettings.GetSetting<string>("Places_first_query_minimum_poi"));
                if (serverSide == null)
                {
                    this.RecentErrMsg = "Parsing error";
                    if(this.FetchCompleted != null)
                        this.FetchCompleted(ARErrors.Parse, null);
                    HacLogger.DefaultInstance.LogEvent(
                          HacLogger.NACLogEvent.Download, "Error", this.RecentErrMsg);
                }
                else if (serverSide.Count == 0)
                {
                    this.RecentErrMsg = "No POI found";

                    if (this.FetchCompleted != null)
                    {
                        // do not add to the stack.
                        this.FetchCompleted(ARErrors.NoPOIfound, null);

                    }
                }
                else
                {
                    // add POIs to the stack.
                    if (App.SelectedCategory == Categories.Search)
                    {
                        // For a search, the first result's icon is saved together with the search
                        // text.
                        POIItem poi = serverSide[0] as POIItem;
                        SavedSearches.SaveSearch(App.SearchText, poi.Icon);
                    }
                    if (serverSide == null)
                    {
                        serverSide = new Collection<ARItem>();
                    }

                    this.updateARItemGraphics(serverSide);
                    AREngine.DefaultInstance.SetItemList(serverSide, this.queryDirectives);

                    if (this.cacheOn)
                    {
                        // Prefetching starts only after a non-empty result.
                        this.PreFetchPlaces();
                    }

                    if (this.FetchCompleted != null)
                    {
                        this.FetchCompleted(ARErrors.OK, null);
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    HttpWebResponse tmpResp = (HttpWebResponse)webEx.Response;
                    // HTTP error responses give messages such as "NotFound : Not Found".
                    this.RecentErrMsg = tmpResp.StatusCode + " : " + tmpResp.StatusDescription;
                }
                else if (!abortedByTimer)
                {
                    // After a timer abort, the "Network time out" message from tmr_Tick is kept;
                    // otherwise the WebExceptionStatus name is used.
                    this.RecentErrMsg = webEx.Status.ToString();
                }
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "Status", this.RecentErrMsg);

                // One retry is allowed, and only when not timed out: App.ResumeDownload is
                // consumed, and the same URI is requested again with gzip and language headers.
                // resumeDownload keeps isDownloadInProgress true for the new attempt.
                if (App.ResumeDownload && !abortedByTimer)
                {
                    App.ResumeDownload = false;
                    resumeDownload = true;
                    this.timedOut = false;
                    this.webRequest = WebRequest.Create(request.RequestUri);
                    this.webRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
                    this.webRequest.Headers[HttpRequestHeader.AcceptLanguage] = CultureInfo.CurrentUICulture.ToString();
                    this.webRequest.BeginGetResponse(new AsyncCallback(this.ReadPOIFetcherResponse), this.webRequest);
                    this.DownloadStarted();
                }
                else
                {
                    // NetworkFailure is raised only if the fetch was not cancelled and the network
                    // is believed available. When the network is down, NetworkNotAvailable has
                    // already informed listeners.
                    if (this.FetchCompleted != null && this.isDownloadInProgress && this.isNetworkAvailable)
                    {
                        this.FetchCompleted(ARErrors.NetworkFailure, null);
                    }
                }
            }
            catch (Exception)
            {
                // Any other failure, such as in parsing or in a cast, is reported as a parse
                // error.
                if (this.FetchCompleted != null)
                {
                    this.RecentErrMsg = "Parsing Error";
                    this.FetchCompleted(ARErrors.Parse, null);
                }
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "Error", this.RecentErrMsg);
            }
            finally
            {
                if (downloadEnd == DateTime.MinValue)
                {
                    // Covers failures that occur before the response stream was opened.
                    downloadEnd = DateTime.Now;
                }
                if (response != null)
                {
                    response.Close();
                }
            }
            // Stays true only when a retry was started above.
            this.isDownloadInProgress = resumeDownload;
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "HttpError", false.ToString());
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "ConnectionEnd",
                    downloadEnd.Subtract(connEnd).ToString());
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Download, "HttpEnd",
                    httpEnd.Subtract(this.httpBegin).ToString());
        }

        /// <summary>
        /// Runs on the UI thread and maps Rating to five star images. Example: a rating of 3.5
        /// gives stars 1 to 4 full (3.5 &gt; 3) and star 5 empty. A rating of exactly 0 leaves the
        /// star properties untouched.
        /// </summary>
        private void updateARItemGraphics(Collection<ARItem> items)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                string fullStarUri, emptyStarUri;
                if (Utility.IsDarkTheme(Application.Current.Resources))
                {
                    fullStarUri =   "/CityLens;component/Data/dark_theme/dark_theme_full_star.png";
                    emptyStarUri =  "/CityLens;component/Data/dark_theme/dark_theme_empty_star.png";
                }
                else
                {
                    fullStarUri =   "/CityLens;component/Data/light_theme/light_theme_full_star.png";
                    emptyStarUri =  "/CityLens;component/Data/light_theme/light_theme_empty_star.png";
                }
                foreach (POIItem item in items)
                {
                    if (item.Rating != 0.0)
                    {
                        item.Star1 = item.Rating > 0 ? fullStarUri : emptyStarUri;
                        item.Star2 = item.Rating > 1 ? fullStarUri : emptyStarUri;
                        item.Star3 = item.Rating > 2 ? fullStarUri : emptyStarUri;
                        item.Star4 = item.Rating > 3 ? fullStarUri : emptyStarUri;
                        item.Star5 = item.Rating > 4 ? fullStarUri : emptyStarUri;
                    }
                }
            });
        }
        /// <summary>
        /// match the input POI item in the item list.
        /// </summary>
        /// <param name="p">The poi</param>
        /// <param name="c">The collection in which item has to be searched.</param>
        /// <returns>True if present else false.</returns>
        private bool poiMatchInList(POIItem p, Collection<POIItem> c)
        {
            // Returns false for a null item. Otherwise an item matches on reference equality in
            // the collection, on a case-insensitive Id, or on a case-insensitive title within 100
            // m. Example: the same title 60 m apart matches; 150 m apart does not, unless the Ids
            // are equal.
            bool foundMatch = false;
            if (p != null)
            {
                if (c.Contains(p))
                {
                    foundMatch = true;
                }
                else
                {
                    GeoCoordinate loc1 = new GeoCoordinate(p.GeoLocation.Latitude, 
                            p.GeoLocation.Longitude);
                    for (int tmpIdx = 0; tmpIdx < c.Count; tmpIdx++)
                    {
                        if (string.Equals(p.Id, c[tmpIdx].Id,
                            StringComparison.OrdinalIgnoreCase) 
                            || (string.Equals(p.Title, c[tmpIdx].Title,
                                StringComparison.OrdinalIgnoreCase)
                                && loc1.GetDistanceTo(new GeoCoordinate(c[tmpIdx].GeoLocation.Latitude,
                                    c[tmpIdx].GeoLocation.Longitude)) < 100))
                        {
                            foundMatch = true;
                            break;
                        }
                    }
                }
            }
            return foundMatch;
        }

        public bool CheckNetworkAvailability()
        {
            isNetworkAvailable = false;
            // The network counts as available when it is reported available and cellular data or
            // Wi-Fi is enabled, or the app runs on the emulator. Otherwise the message is set and
            // NetworkNotAvailable is raised.
            if (((DeviceNetworkInformation.IsCellularDataEnabled) |
                (DeviceNetworkInformation.IsWiFiEnabled) |
                DeviceInfo.DeviceIsSimulator) && DeviceNetworkInformation.IsNetworkAvailable)
            {
                isNetworkAvailable = true;
            }

            if (!isNetworkAvailable)
            {
                this.RecentErrMsg = "Network not available";
                if(NetworkNotAvailable != null)
                    this.NetworkNotAvailable();
            }
            return isNetworkAvailable;
        }
        /// <summary>
        /// Called when [network change].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnNetworkChange(object sender, EventArgs e)
        {
            this.CheckNetworkAvailability();
        }

        public string categoryDescription(Categories category)
        {
            string categoryDescription = Utility.CategoryName(category);

            // special case: if the query is a search, add the key to the category description
            if (category == Categories.Search)
            {
                // Example: a search for "pizza" yields the search category name followed by
                // "/pizza".
                categoryDescription = categoryDescription + "/" + App.SearchText;
            }
            return categoryDescription;
        }
    }
}
