/*
 * Fetches nearby places that match a search string and hands them to a tile through the UpdateTile
 * event. GetPOIsFromServer reads the latest fix from the watcher, shifts it when IsInChina says
 * so, builds the URL from stored settings and starts an asynchronous request. The callback parses
 * the JSON body into POIItem values and raises UpdateTile with the list, or with null on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Net;
using System.Windows;
using System.IO.IsolatedStorage;
using System.IO;
using System.Text;
using CityLens.I18N;
using Microsoft.Phone.Shell;
using System.Net.NetworkInformation;
using SecureRouter;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace CityLensLiveTilesAgent
{
    public class CustomPOIFetcher
    {
        private GeoCoordinateWatcher locationWatcher;
        private IconHolder iconHolder;
        private Dictionary<string, Object> queryDirectives;
        /// <summary>
        /// Set by ShiftIfLocationInChina whenever the position is known, then read by
        /// BuildQueryString to pick the base URL and the cgen value.
        /// </summary>
        private bool inChina = false;

        public DistanceUnit DistanceUnit { get; set; }

        public delegate void TileUpdateHandler(ShellTile sTile, Collection<POIItem> list, String searchStr);
        public event TileUpdateHandler UpdateTile;

        public CustomPOIFetcher()
        {
            // The watcher is started only here, and GetPOIsFromServer just reads its current
            // Position, so a call made before the first fix returns false.
            locationWatcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);
            locationWatcher.Start();

            iconHolder = new IconHolder();

            queryDirectives = new Dictionary<string, object>();

            // "CategoryIconHolder" must be registered before calling ItemListParser#ParseText
            // because IconHolder#GetIcon may be called inside it.
            queryDirectives.Add("CategoyIconHolder", iconHolder);
        }

        /// <summary>
        /// Carries the tile, the search text and the request through BeginGetResponse, so the
        /// callback knows which tile the answer belongs to.
        /// </summary>
        private class LocalAsyncState
        {
            public ShellTile shellTile;
            public String searchStr;
            public WebRequest webRequest;

        };

        /// <summary>
        /// Returns true only when a request was started, and the tile is answered later through
        /// UpdateTile. No event is raised when it returns false, whether from a missing fix or
        /// permission or from an exception while starting the request.
        /// </summary>
        public bool GetPOIsFromServer(ShellTile shellTile, string searchStr)
        {
            GeoCoordinate loc = GeoCoordinate.Unknown;

            if (locationWatcher.Permission == GeoPositionPermission.Granted &&
                        !locationWatcher.Position.Location.IsUnknown)
            {
                loc = new GeoCoordinate(locationWatcher.Position.Location.Latitude, locationWatcher.Position.Location.Longitude, locationWatcher.Position.Location.Altitude);
                ShiftIfLocationInChina(ref loc);
            }

            if (loc.IsUnknown)
            {
                return false;
            }

            try
            {
                LocalAsyncState localAsyncState = new LocalAsyncState() 
                { shellTile = shellTile, searchStr = searchStr };
                               
                WebRequest req = WebRequest.Create(BuildQueryString(loc, searchStr, inChina));
                localAsyncState.webRequest = req;

                // The callback invokes UpdateTile without a null check, so a handler must be
                // attached before this call.
                req.BeginGetResponse(new AsyncCallback(ReadCustomPOIFetcherResponse), localAsyncState);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on a callback thread; on a failure the tile is left unchanged and UpdateTile is
        /// raised with a null list, so the tile still counts as answered.
        /// </summary>
        private void ReadCustomPOIFetcherResponse(IAsyncResult asyncResult)
        {
            LocalAsyncState localAsyncState = (LocalAsyncState) asyncResult.AsyncState;
            HttpWebRequest webReq = (HttpWebRequest)localAsyncState.webRequest;

            try
            {
                HttpWebResponse webRes = null;
                Stream stream = null;

                webRes = (HttpWebResponse)webReq.EndGetResponse(asyncResult);

                stream = webRes.GetResponseStream();

                String jsonString;
                // Disposing the response together with the reader closes the stream once the whole
                // body is in jsonString.
                using (webRes)
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    jsonString = streamReader.ReadToEnd();
                }

                ItemListParserJSON parser = new ItemListParserJSON();
                parser.DistanceUnit = this.DistanceUnit;

                Collection<POIItem> list = parser.ParseText(jsonString, queryDirectives);

                UpdateTile(localAsyncState.shellTile, list, localAsyncState.searchStr);

            }
            catch (Exception)
            {
                UpdateTile(localAsyncState.shellTile, null, localAsyncState.searchStr);
            }
        }

        /// <summary>
        /// Calls to this method are compiled only when the DEBUG symbol is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private static void QABuild()
        {
            QA = true;
        }

        /// <summary>
        /// Chooses between the QA and production app_id/app_code pairs in BuildQueryString; it
        /// stays false unless QABuild has run.
        /// </summary>
        private static volatile bool QA;

        public static bool isQABuild()
        {
            return CustomPOIFetcher.QA;
        }


        /// <summary>
        /// The stored base URL is followed directly by "tf=", so it must already end in the query
        /// separator. A missing setting comes back null from AppSettings and appends nothing. For a
        /// position of 52.5, 13.4 outside the region, the URL ends with
        /// "&amp;at=52.5,13.4;cgen=gps".
        /// </summary>
        private String BuildQueryString(GeoCoordinate location, String searchString, bool inChina)
        {
            StringBuilder sb = new StringBuilder();
            if (inChina)
                sb.Append(AppSettings.GetSetting("Places_baseUrlForSearchChina"));
            else
                sb.Append(AppSettings.GetSetting("Places_baseUrlForSearch"));

            sb.Append("tf=").Append(AppSettings.GetSetting("Places_tf"));
            sb.Append("&size=").Append(AppSettings.GetSetting("Places_size"));
            if (CustomPOIFetcher.isQABuild())
            {

                sb.Append("&app_id=").Append(AppSettings.GetSetting("Places_qa_app_id"));
                sb.Append("&app_code=").Append(AppSettings.GetSetting("Places_qa_app_code"));

            }
            else
            {
                sb.Append("&app_id=").Append(AppSettings.GetSetting("Places_prod_app_id"));
                sb.Append("&app_code=").Append(AppSettings.GetSetting("Places_prod_app_code"));
            }
            sb.Append("&q=").Append(Uri.EscapeDataString(searchString));
            // Invariant formatting keeps a dot as the decimal separator whatever the phone's
            // culture, so the comma between latitude and longitude stays unambiguous.
            sb.Append("&at=").Append(location.Latitude.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            sb.Append(",").Append(location.Longitude.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            sb.Append(";").Append(inChina ? "cgen=sgps" : "cgen=gps");

            return sb.ToString();
        }

        #region Shifting China Coordinates
        // for china coordinate shifting
        private void ShiftIfLocationInChina(ref GeoCoordinate loc)
        {
            // inChina is decided from the unshifted position.
            inChina = ChinaCoordinatesChecker.IsInChina(loc);
            if (inChina)
            {
                geopt shiftedGeoPoint = new geopt();
                SRouter shifter = new SRouter();
                // adjustPos writes the shifted position into shiftedGeoPoint. A negative status
                // leaves loc unchanged while inChina stays true, so the URL still uses the China
                // base URL and cgen=sgps.
                int status = shifter.adjustPos(loc.Latitude, loc.Longitude, loc.Altitude, 0, shiftedGeoPoint);
                if (status >= 0)
                {
                    loc.Latitude = shiftedGeoPoint.getLat();
                    loc.Longitude = shiftedGeoPoint.getLon();
                }
            }
        }
        #endregion

    }
}
