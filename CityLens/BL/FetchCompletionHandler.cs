/*
 * Declares a callback that reports a fetch's error and, optionally, the fetched ARItem collection.
 */
using TelmeVik.Engine;
using TelmeVik.Model;

namespace Nokia.CityLens.BL
{
    public delegate void FetchCompletionHandler(ARErrors error, System.Collections.ObjectModel.Collection<ARItem> poiItems = null);
}
