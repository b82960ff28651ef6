using TelmeVik.Model;

namespace TelmeVik.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Device.Location;
    using System.Text;
    using System.Runtime.Serialization;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.IO;
    using System.Globalization;

    /// <summary>
    /// Data contract for one entry of the places service JSON response; member names are lower case
    /// because they must match the JSON keys exactly.
    /// </summary>
    [DataContract]
    public class Item
    {
        [DataMember]
        public List<double> position { set; get; }

        [DataMember]
        public int distance { set; get; }

        [DataMember]
        public string title { set; get; }

        [DataMember]
        public double averageRating { set; get; }

        /// <summary>
        /// Nested category object, deserialized with the Category contract below.
        /// </summary>
        [DataMember]
        public Category category { set; get; }

        [DataMember]
        public string icon { set; get; }

        [DataMember]
        public string vicinity { set; get; }

        [DataMember]
        public List<object> having { set; get; }

        [DataMember]
        public string type { set; get; }

        [DataMember]
        public string href { set; get; }

        [DataMember]
        public string id { set; get; }
    }

    /// <summary>
    /// Data contract for the category object nested inside each Item.
    /// </summary>
    [DataContract]
    public class Category
    {
        [DataMember]
        public string id { set; get; }

        [DataMember]
        public string title { set; get; }

        [DataMember]
        public string href { set; get; }

        [DataMember]
        public string type { set; get; }
    }

    /// <summary>
    /// Requests points of interest around the device location each time the AR engine reports a
    /// move, parses the JSON reply and raises ARItemsReceivedEvent with the parsed items.
    /// </summary>
    public class NokiaPOIFetcher
    {
        /// <summary>
        /// Carries the request and the query directives in effect when it was sent, so the response
        /// handler uses the directives of its own request even if Start is called again meanwhile.
        /// </summary>
        private class LocalAsyncState
        {
            public WebRequest webRequest;
            public Dictionary<String, Object> queryDirectives;
        }

        public event ARItemsReceivedHandler ARItemsReceivedEvent;

        /// <summary>
        /// Passed through unchanged to the parser and to event subscribers; may be null.
        /// </summary>
        private Dictionary<String, Object> QueryDirectives;

        /// <summary>
        /// Url format containing the query pattern for the Nokia POI server.
        /// Setting NokiaPOIServer creates the url with the following format:
        /// "http://{server}/places/v1/discover/explore?tf=plain&at={0},{1}{2}".
        /// where {0} and {1} are latitude and longitude of the current location as floating point numbers
        /// and {2} holds the additional query fields such as app_id and app_code.
        /// </summary>
        public string URLFormat { get; set; }

        /// <summary>
        /// Set the data service URL
        /// </summary>
        public String NokiaPOIServer
        {
            set
            {
                // A null server falls back to defaultServer, so URLFormat always holds a usable
                // pattern after this setter runs.
                string newServer = value;
                if (newServer == null)
                {
                    newServer = defaultServer;
                }
                // The {2} slot receives the app_id and app_code pairs, each already starting with
                // "&", so this pattern must keep "at={0},{1}" as the last parameter before it.
                URLFormat = "http://" + newServer + "/places/v1/discover/explore?tf=plain&at={0},{1}{2}";
            }
        }

        /// <summary>
        /// To call the Nokia POI service, an application ID, which is the app_id parameter in the request is required.
        /// </summary>
        public string AppId
        {
            get
            {
                // urlQueryFields is read from the request thread in PerformGet, so every access
                // goes through this lock.
                lock (urlQueryFields)
                {
                    if (urlQueryFields.ContainsKey("app_id"))
                        return Uri.UnescapeDataString(urlQueryFields["app_id"]);
                    else
                        return null;
                }
            }

            set
            {
                lock (urlQueryFields)
                {
                    if (value == null)
                        urlQueryFields.Remove("app_id");
                    else
                        urlQueryFields["app_id"] = Uri.EscapeDataString(value);
                }
            }
        }

        /// <summary>
        /// To call the Nokia POI service, an application code, which is the app_code parameter in the request is required.
        /// </summary>
        public string AppCode
        {
            get
            {
                lock (urlQueryFields)
                {
                    if (urlQueryFields.ContainsKey("app_code"))
                        return Uri.UnescapeDataString(urlQueryFields["app_code"]);
                    else
                        return null;
                }
            }

            set
            {
                lock (urlQueryFields)
                {
                    if (value == null)
                        urlQueryFields.Remove("app_code");
                    else
                        urlQueryFields["app_code"] = Uri.EscapeDataString(value);
                }
            }
        }
        /// <summary>
        /// Constructor instantiates the global POI fetcher components
        /// </summary>
        public NokiaPOIFetcher()
        {
            // Setting NokiaPOIServer below also sets URLFormat, so this default format is only
            // used if URLFormat is later set to null.
            defaultUrlFormat = ARSettings.DefaultInstance.PlacesBaseUrl + "&lat={0}&lon={1}";
            NokiaPOIServer = defaultServer;
            // Must be created before AppId or AppCode is used; locking on a null dictionary would
            // throw.
            urlQueryFields = new Dictionary<String, String>();
        }

        /// <summary>
        /// Starts the automatic fetching of POIs whenever the AR engine reports that the device has moved by the given distance
        /// </summary>
        /// <param name="distance">specifies the distance in meters. When the user moves the distance specified here, the NokiaPOIFetcher will be 
        /// triggered to get the latest POIs</param>
        public void Start(double distance = 50.0, Dictionary<string, object> queryDirectives = null)
        {
            // Stored before registering so the first location callback already sees these
            // directives.
            this.QueryDirectives = queryDirectives;

            // Ask the AR engine to call PerformGet whenever the device has moved by the given distance, so the POIs around
            // the new user location get requested.
            AREngine.DefaultInstance.NotifyLocationChange(this.PerformGet, distance, true);
        }

        /// <summary>
        /// Send the request to fetch the POI's enclosing the given geo coordinate
        /// </summary>
        /// <param name="location">The latitude and longitude of the location whose contained POI's are requested</param>
        private void PerformGet(GeoCoordinate location)
        {
            // Check whether the URL Format is already set, if not set, using the default format.
            string urlFormat = this.URLFormat ?? this.defaultUrlFormat;

            // Convert querys for appId and appCode to url parameters
            StringBuilder queryBuilder = new StringBuilder();

            // Copied into the builder under the lock so AppId or AppCode changes from another
            // thread cannot alter the dictionary during enumeration.
            lock (urlQueryFields)
            {
                foreach (KeyValuePair<String, String> keyValuePair in urlQueryFields)
                {
                    // Each pair produces "&key=value", for example "&app_id=abc&app_code=xyz",
                    // which fills the {2} slot.
                    queryBuilder.Append("&");
                    queryBuilder.Append(keyValuePair.Key);
                    queryBuilder.Append("=");
                    queryBuilder.Append(keyValuePair.Value);
                }
            }

            // Build the url from the location and the query fields
            string url = string.Format(CultureInfo.InvariantCulture, urlFormat,
                location.Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat),
                location.Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat),
                queryBuilder.ToString());

            // A new request is made for each move; earlier requests still in flight are not
            // cancelled, so replies can arrive out of order.
            WebRequest webRequest = WebRequest.Create(url);
            webRequest.Method = "GET";

            LocalAsyncState localAsyncState = new LocalAsyncState();
            localAsyncState.webRequest = webRequest;
            localAsyncState.queryDirectives = this.QueryDirectives;

            // The reply is handled on a background thread, so ARItemsReceivedEvent subscribers are
            // not called on the UI thread.
            webRequest.BeginGetResponse(new AsyncCallback(ReadARSDKPOIFetcherResponse), localAsyncState);
        }

        /// <summary>
        /// Handler function to read the POI info JSON response from the Nokia POI server
        /// 
        /// </summary>
        /// <param name="res">AsyncResult object response from the server</param>
        /// <remarks>
        /// After a successful reading of the response and recieving the POI for AR display the SDK notifies the caller via 
        /// the registered event handlers for the event ARItemsReceivedEvent event
        /// </remarks>
        private void ReadARSDKPOIFetcherResponse(IAsyncResult res)
        {
            // The cast is valid because PerformGet always passes a LocalAsyncState as the async
            // state.
            LocalAsyncState localAsyncState = (LocalAsyncState)res.AsyncState;
            HttpWebRequest webRequest = (HttpWebRequest)localAsyncState.webRequest;

            HttpWebResponse httpResponse = null;
            Stream stream = null;

            try
            {
                // Get the HttpWebResponse
                httpResponse = (HttpWebResponse)webRequest.EndGetResponse(res);
                stream = httpResponse.GetResponseStream(); // Stream from which the results are read
                

                // Create the parser object       
                ItemListParserJSON parser = new ItemListParserJSON();
                // The directives come from the state of this request, not from the current field.
                System.Collections.ObjectModel.Collection<ARItem> itemList = parser.ParseText(stream, localAsyncState.queryDirectives); // Read and populate AR entity list

                // Notify the event
                if (ARItemsReceivedEvent != null)
                    ARItemsReceivedEvent(itemList, localAsyncState.queryDirectives); // Notify the event
            }
            catch (ArgumentException)
            {
                // Each failure is reported as ARErrors.HttpError; nothing is retried, and the next
                // request waits for the next location change.
                AREngine.DefaultInstanceInternal.ErrorHandler(ARErrors.HttpError);
            }
            catch (InvalidOperationException)
            {
                AREngine.DefaultInstanceInternal.ErrorHandler(ARErrors.HttpError);
            }
            catch (NotImplementedException)
            {
                AREngine.DefaultInstanceInternal.ErrorHandler(ARErrors.HttpError);
            }
            finally
            {
                // Closing the response frees its connection for the next request.
                if (stream != null)
                    stream.Close();
                if (httpResponse != null)
                    httpResponse.Close();
            }
        }

        // Stores the constructed Url format containing the expected query string patterns for requesting the latest POI's
        private string defaultUrlFormat;

        // Each field in  the query parameters in maintaned in a Dictionary object
        Dictionary<string, string> urlQueryFields;

        //Identifies the server used by the SDK to fetch the POI info from the Nokia POI server
        private string defaultServer = "api.places.lbs.maps.nokia.com";
    }
}
