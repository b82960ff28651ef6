namespace TelmeVik.Engine
{
    using System;
    using System.Text;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.IO;
    using System.Windows;
    using System.Runtime.Serialization;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Device.Location;
    using System.Globalization;

    /// <summary>   Reverse geo availability handler.   </summary>
    /// <param name="sender">   Source of the event. </param>
    /// <param name="e">    Event information to send to registered event handlers.  </param>
    /// <seealso cref="TelmeVik.Engine.IReverseGeoCoder"/>
    public delegate void ReverseGeoAvailableHandler(Object sender, ReverseGeoEventArgs e);

    ///////////////////////////////////////////////////////////////////////////
    // ReverseGeoCoder
    ///////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Resolves a geo location into an address by querying the reverse geocoding service
    /// and notifies the listeners of the ReverseGeoEvent.
    /// </summary>
    public class ReverseGeoCoder : IReverseGeoCoderInternal, IReverseGeoCoder
    {
        /// <summary>   The reverse geo event.  </summary>
        private ReverseGeoAvailableHandler rge;

        /// <summary>   Event queue for all listeners interested in ReverseGeoEvent events. </summary>
        public event ReverseGeoAvailableHandler ReverseGeoEvent
        {
            // A lock-free add: it retries the compare-exchange until no other thread has changed
            // rge between the read and the write.
            add
            {
                ReverseGeoAvailableHandler current, prev;
                do
                {
                    current = rge;
                    ReverseGeoAvailableHandler newev = (ReverseGeoAvailableHandler)Delegate.Combine(current, value);
                    prev = System.Threading.Interlocked.CompareExchange<ReverseGeoAvailableHandler>(ref rge, newev, current);
                }
                while (prev != current);
            }

            remove
            {
                ReverseGeoAvailableHandler current, prev;
                do
                {
                    current = rge;
                    ReverseGeoAvailableHandler newev = (ReverseGeoAvailableHandler)Delegate.Remove(current, value);
                    prev = System.Threading.Interlocked.CompareExchange<ReverseGeoAvailableHandler>(ref rge, newev, current);
                }
                while (prev != current);
            }
        }

        /// <summary>   The instance.   </summary>
        private static IReverseGeoCoderInternal instance;

        /// <summary>   Gets the default instance of the Reverse Geo Coder.
        ///             This implements the singleton pattern.
        ///             All objects can reference this object for accessing Reverse Geo Coder.
        /// </summary>
        /// <value>    No description provided. </value>
        public static IReverseGeoCoder DefaultInstance
        {
            get
            {
                // Creates the instance lazily with no lock, so two threads calling this at the
                // same time could each build their own instance.
                if (instance == null)
                {
                    instance = new ReverseGeoCoder();
                }

                return instance;
            }
        }

        /// <summary>   Gets or sets the default instance used internally.   </summary>
        /// <value>    No description provided. </value>
        internal static IReverseGeoCoderInternal DefaultInstanceInternal
        {
            get
            {
                if (instance == null)
                {
                    instance = new ReverseGeoCoder();
                }

                return instance;
            }

            set
            {
                // Lets the internal interface replace the shared instance, and both getters then
                // return the replacement.
                instance = value;
            }
        }

        /// <summary>   Default constructor.</summary>
        private ReverseGeoCoder()
        {
        }

        /// <summary>
        /// Creates the ReverseGeoCoding URL at the location given by the argument,
        /// and then places a WebRequest.        
        /// </summary>
        /// <param name="location">Geo location around which the reverse geo request is generated.</param>
        public void ReverseGeoCode(GeoCoordinate location)
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            StringBuilder RevGeoMapURL = new StringBuilder();
            RevGeoMapURL.Append(ARSettings.DefaultInstance.ReverseGeoServiceUrl);
            // Invariant culture keeps the decimal point as '.' whatever the phone's locale.
            RevGeoMapURL.Append("lat=").Append(location.Latitude.ToString(CultureInfo.InvariantCulture));
            // The service URL setting has to end in '?' or '&', since the parameters are added
            // straight after it.
            RevGeoMapURL.Append("&long=").Append(location.Longitude.ToString(CultureInfo.InvariantCulture)).Append("&output=json");

            WebRequest req = WebRequest.Create(RevGeoMapURL.ToString());
            req.Method = "GET";

            req.BeginGetResponse(new AsyncCallback(ReadResponse), req);
        }

        /// <summary>   Calback function for web response for reverse geocoding.    </summary>
        /// <remarks>   Upon obtaining the response, it will   Parse the response to get the reverse geo information in forward geo format.</remarks>
        /// <param name="res">  The async callback after response.   </param>
        private void ReadResponse(IAsyncResult res)
        {
            if (res == null)
            {
                return;
            }

            String json = String.Empty;
            // The request travels in AsyncState, which was set when BeginGetResponse was called.
            HttpWebRequest req = (HttpWebRequest)res.AsyncState;
            HttpWebResponse response = null;
            Stream stream = null;

            try
            {
                response = (HttpWebResponse)req.EndGetResponse(res);
                stream = response.GetResponseStream();
                StreamReader read = new StreamReader(stream);
                json = read.ReadToEnd();
                read.Close();

                CanonicalGeoAddress address = ReverseGeoCoder.parseJSONResponse(json);

                if (address != null)
                {
                    // Listeners are raised on the web response thread, not on the UI thread.
                    if (rge != null)
                    {
                        rge(this, new ReverseGeoEventArgs(address));
                    }
                }
                else
                {
                    // A null address covers every parse failure: bad JSON, a result code other
                    // than OK, or a missing address.
                    AREngine.DefaultInstance.ErrorHandler(ARErrors.ParsingError);
                }
            }
            catch (WebException)
            {
                AREngine.DefaultInstance.ErrorHandler(ARErrors.HttpError);
            }
            catch (System.Exception)
            {
                AREngine.DefaultInstance.ErrorHandler(ARErrors.ParsingError);
            }
            finally
            {
                try
                {
                    req = null;
                    if (response != null)
                    {
                        response.Close();
                    }
                }
                catch (System.Exception)
                { }
            }
        }

        private static CanonicalGeoAddress parseJSONResponse(string jsonString)
        {
            // double check our response is of type reverse geocode
            byte[] byteArray = Encoding.UTF8.GetBytes(jsonString);
            MemoryStream ms = new MemoryStream(byteArray);
            DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ReverseGeoInfo));
            ReverseGeoInfo rgeo = null;
            try
            {
                rgeo = (ReverseGeoInfo)dataContractJsonSerializer.ReadObject(ms);
                ms.Close();
            }
            catch (SerializationException)
            {
                return null;
            }

            if (rgeo == null)
            {
                return null;
            }

            // A missing resultCode makes this call throw, and that is caught by the general
            // handler in ReadResponse.
            if (!rgeo.resultCode.Equals("OK"))
            {
                return null;
            }

            // Only the first place is used. An empty or missing list throws here, and the general
            // handler in ReadResponse catches it.
            ReverseGeoPlace place = rgeo.places[0];

            Address placeAddress = place.address;
            if (placeAddress == null)
            {
                return null;
            }

            CanonicalGeoAddress address = new CanonicalGeoAddress();

            if (placeAddress.thoroughfare != null)
            {
                // Street number and name are copied only when a thoroughfare is present; otherwise
                // they stay null.
                address.StreeNumber = placeAddress.thoroughfare.number;
                address.StreetName = placeAddress.thoroughfare.name;
            }

            address.City = placeAddress.city;
            address.CountryCode = placeAddress.countryCode;

            return address;
        }
    }

    /////////////////////////////////////////////////////////////////////////
    // CanonicalGeoAddress
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   Canonical geo address.   </summary>
	/// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    public class CanonicalGeoAddress
    {
        /// <summary>   Gets or sets the stree number.  </summary>
        /// <value>    No description provided. </value>
        public string StreeNumber { get; set; }
        
        /// <summary>   Gets or sets the name of the street.    </summary>
        /// <value>    No description provided. </value>
        public string StreetName { get; set; }
        
        /// <summary>   Gets or sets the name of the city.  </summary>
        /// <value>    No description provided. </value>
        public string City { get; set; }
        
        /// <summary>   Gets or sets the country code.  </summary>
        /// <value>    No description provided. </value>
        public string CountryCode { get; set; }

        /// <summary>   Conversion to string.   </summary>
        /// <returns>   A string that represents this object.  </returns>
        public override string ToString()
        {
            // A null city or country code is only checked in debug builds; release output just
            // leaves that part out.
            Debug.Assert(City != null && CountryCode != null);
            StringBuilder sb = new StringBuilder();

            if (StreeNumber != null)
            {
                sb.Append(StreeNumber);
            }

            if (StreetName != null)
            {
                sb.Append(" ").Append(StreetName);
            }

            // Adds the separator only if some street part was written, e.g. "12 Main St,
            // Springfield, US" or "Springfield, US".
            if (sb.Length != 0)
            {
                sb.Append(", ");
            }

            if (City != null)
            {
                sb.Append(City).Append(", ");
            }

            if (CountryCode != null)
            {
                sb.Append(CountryCode);
            }

            return sb.ToString();
        }
    }

    /////////////////////////////////////////////////////////////////////////
    // ReverseGeoEventArgs
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   Reverse geo event arguments.    </summary>
    /// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    public class ReverseGeoEventArgs : EventArgs
    {
        /// <summary>   Initializes a new instance of the ReverseGeoEventArgs class.    </summary>
        /// <param name="address">  The address.    </param>
        public ReverseGeoEventArgs(CanonicalGeoAddress address)
        {
            ReverseGeoAddress = address;
        }

        /// <summary>   Gets the reverse geo address.   </summary>
        /// <value>    No description provided. </value>
        public CanonicalGeoAddress ReverseGeoAddress
        {
            get;
            private set;
        }
    }

    /////////////////////////////////////////////////////////////////////////
    // Position
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   Position.   </summary>
	/// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    [DataContract]
    internal class Position
    {
        /// <summary>   Gets or sets the latitude.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public double latitude { get; set; }
        
        /// <summary>   Gets or sets the longitude. </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public double longitude { get; set; }
    }

    /////////////////////////////////////////////////////////////////////////
    // ReverseGeoLocation
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   Reverse geo location.   </summary>
	/// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    [DataContract]
    internal class ReverseGeoLocation
    {
        /// <summary>   Gets or sets the position.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public Position position { get; set; }
    }

    /////////////////////////////////////////////////////////////////////////
    // Thoroughfare
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   A thoroughfare.   </summary>
    /// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    [DataContract]
    internal class Thoroughfare
    {
        /// <summary>   Gets or sets the name.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string name { get; set; }
        
        /// <summary>   Gets or sets the number. </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string number { get; set; }
    }

    /////////////////////////////////////////////////////////////////////////
    // Address
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   An address.   </summary>
    /// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    [DataContract]
    internal class Address
    {
        /// <summary>   Gets or sets the country.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string country { get; set; }
        
        /// <summary>   Gets or sets the country code.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string countryCode { get; set; }

        /// <summary>   Gets or sets the state.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string state { get; set; }

        /// <summary>   Gets or sets the city.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string city { get; set; }
        
        /// <summary>   Gets or sets the post code.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string postCode { get; set; }
        
        /// <summary>   Gets or sets the thoroughfare.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public Thoroughfare thoroughfare { get; set; }
    }

    /////////////////////////////////////////////////////////////////////////
    // ReverseGeoPlace
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   Reverse geo place.   </summary>
	/// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    [DataContract]
    internal class ReverseGeoPlace
    {
        /// <summary>   Gets or sets the title.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string title { get; set; }
        
        /// <summary>   Gets or sets the language.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string language { get; set; }
        
        /// <summary>   Gets or sets the location.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public ReverseGeoLocation location { get; set; }
        
        /// <summary>   Gets or sets the address.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public Address address { get; set; }
    }

    /////////////////////////////////////////////////////////////////////////
    // ReverseGeoInfo
    /////////////////////////////////////////////////////////////////////////
    /// <summary>   Reverse geo information.    </summary>
	/// <seealso cref="TelmeVik.Engine.ReverseGeoCoder"/>
    [DataContract]
    internal class ReverseGeoInfo
    {
        // the root element of the parsed response is the object ReverseGeoInfo
        /// <summary>   Gets or sets the result code.   </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string resultCode { get; set; }

        /// <summary>   Gets or sets the result description.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public string resultDescription { get; set; }
        
        /// <summary>   Gets or sets the total results.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public int resultsTotal { get; set; }
        
        /// <summary>   Gets or sets the places.  </summary>
        /// <value>    No description provided. </value>
        [DataMember]
        public List<ReverseGeoPlace> places { get; set; }
    }
}
