/*
 * Holds one point of interest built by the parser: title, id, position, rating, icon, address
 * fields and a distance in metres. Setting Distance raises a change for DistanceText, which
 * formats that distance as metres/kilometres or yards/miles according to DistanceUnit. The Angle
 * setter stores a bearing as an offset from Heading. Change notifications are posted to the UI
 * dispatcher, so handlers run later on the UI thread rather than inside the setter.
 */
using System;
using System.Device.Location;
using System.ComponentModel;
using System.Windows;
using System.Globalization;
using CityLens.I18N;

namespace CityLensLiveTilesAgent
{
    public class POIItem : INotifyPropertyChanged
    {
        public DistanceUnit DistanceUnit { get; set; }
        public bool AvoidGrouping { get; set; }
        /// <summary>
        /// ClusterId starts empty and AvoidGrouping false; the parser sets AvoidGrouping,
        /// DistanceUnit, Distance and Icon after construction.
        /// </summary>
        public POIItem(string title, string id, GeoCoordinate location, double Rating = 0)
        {
            this.Id = id;
            this.GeoLocation = location;
            this.Title = title;
            this.ClusterId = string.Empty;
            this.Rating = Rating;
            this.AvoidGrouping = false;

        }
        //STARS-RELATED PROPERTIES. FOR AR ONLY.
        public string Star1 { get; set; }
        public string Star2 { get; set; }
        public string Star3 { get; set; }
        public string Star4 { get; set; }
        public string Star5 { get; set; }
        public double Rating { get; set; }
        //COMMON PROPERTIES
        public string Title { get; set; }
        public string Id { get; set; }
        public GeoCoordinate GeoLocation { get; set; }
        public object Content { get; set; }
        public string Icon { get; set; }
        //----ADDRESS------
        public string AddrCountryName { get; set; }
        public string AddrCountryCode { get; set; }
        public string AddrStateName { get; set; }
        public string AddrCountyName { get; set; }
        public string AddrPostalCode { get; set; }
        public string AddrCityName { get; set; }
        public string AddrDistrictName { get; set; }
        public string AddrStreetName { get; set; }
        public string AddrHouseNumber { get; set; }
        public string AddrHouseAlpha { get; set; }
        public string AddrTownshipName { get; set; }
        public string Address { get; set; }
        //------------
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        //------------
        //LIVE TILES-RELATED FEATURES
        private int distance = 0;
        public int Distance
        {
            get
            {
                return distance;
            }
            set
            {
                // The change is announced under DistanceText, not Distance; a later change of
                // DistanceUnit raises nothing.
                distance = value;
                //Notify depending controls of a change
                NotifyPropertyChanged("DistanceText");
            }
        }
        //AUGMENTED REALITY-RELATED FEATURES RELATED FEATURES
        public double Heading2D { get; internal set; }

        public double Heading { get; internal set; }
        private int angle = 0;
        public int Angle
        {
            get
            {
                return angle;
            }
            internal set
            {
                // The stored angle is Heading minus the given value, truncated to int, with 360
                // added once if the result is negative: Heading 30 and value 90 give -60, stored
                // as 300.
                int outAngle = (int)Heading - value;
                if (outAngle < 0)
                {
                    outAngle = outAngle + 360;
                }
                angle = outAngle;
                NotifyPropertyChanged("Angle");
            }
        }

        internal int YBand { get; set; }
        internal string ClusterId { get; set; }
        internal double ShiftX { get; set; }

        /// <summary>
        /// Decimal separator plus two zeros, used to strip the fraction that the "N" format adds to
        /// whole numbers, e.g. ".00"; it is read once, from the culture current when the type is
        /// first used.
        /// </summary>
        private static string doubleZero = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + "00";
        /// <summary>
        /// Gets distance in a legible format.
        /// </summary>
        public string DistanceText
        {
            get
            {
                string distanceText = string.Empty;
                // Metric output is whole metres below 1000. From 1000 m up to 100 km it is kilometres
                // with two decimals. From 100 km up it is whole
                // kilometres, truncated.
                if (this.DistanceUnit == DistanceUnit.Meters)
                {
                    // Below 1000 m the text is whole metres, e.g. 850 gives "850" followed by the
                    // metres abbreviation.
                    if (this.distance < 1000)
                    {
                        distanceText = this.distance.ToString(CultureInfo.CurrentCulture) + StringResources.wp_CLBA_MetersAbbreviation;
                    }
                    else if (this.distance >= 100000)
                    {
                        // Integer division truncates: 123456 m gives 123, "N" renders "123.00" in
                        // a culture using '.', and the Replace leaves "123" (1234567 m gives
                        // "1,234").
                        int dInKm = this.distance / 1000;
                        distanceText = dInKm.ToString("N", CultureInfo.CurrentCulture).Replace(doubleZero, "") + StringResources.wp_CLBA_KilometersAbbreviation;
                    }
                    else
                    {
                        // Between 1000 and 99999 m the two-decimal "N" form is kept, e.g. 2500
                        // gives "2.50" km in such a culture.
                        double dInKm = this.distance / (1000.0);
                        distanceText = dInKm.ToString("N", CultureInfo.CurrentCulture) + StringResources.wp_CLBA_KilometersAbbreviation;
                    }
                }
                else
                {
                    if (this.distance < 1000)
                    {
                        // Under 1000 m the text is rounded yards: 500 × 1.0936 = 546.8, shown as
                        // "547".
                        double dInYards = Math.Round(this.distance * 1.0936); // convert to yards
                        distanceText = dInYards.ToString(CultureInfo.CurrentCulture) + StringResources.wp_CLBA_YardsAbbreviation;
                    }
                    else if (this.distance >= 100000)
                    {
                        // From 100 km up, miles are truncated: 150000 × 0.6214 / 1000 = 93.21,
                        // shown as "93".
                        int dInMiles = (int)((this.distance * 0.6214) / 1000.0);
                        distanceText = dInMiles.ToString("N", CultureInfo.CurrentCulture).Replace(doubleZero, "") + StringResources.wp_CLBA_MilesAbbreviation;
                    }
                    else
                    {
                        // In between, miles keep two decimals: 5000 m gives 3.107, shown as "3.11"
                        // in a '.' culture.
                        distanceText = ((this.distance / 1000.0) * 0.6214).ToString("N", CultureInfo.CurrentCulture) + StringResources.wp_CLBA_MilesAbbreviation;
                    }
                }
                return distanceText;
            }
        }

        /// <summary>
        /// PropertyChanged event handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Used to notify changes on bonds properties.
        /// </summary>
        /// <param name="propertyName"></param>
        private void NotifyPropertyChanged(string propertyName)
        {
            // Copying the handler first keeps the null check and the call on the same delegate
            // even if subscribers change meanwhile.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                // Posted rather than raised directly, so bindings are updated on the UI thread;
                // the setter returns before any handler runs.
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }

        /// <summary>
        /// Adds or subtracts 360 once: -30 gives 330 and 400 gives 40, while 360 itself is returned
        /// unchanged.
        /// </summary>
        public double Canonical_Angle(double angle)
        {
            if (angle < 0)
            {
                angle += 360;
            }

            if (angle > 360)
            {
                angle -= 360;
            }

            return angle;
        }
    }
}
