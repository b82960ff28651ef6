using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using TelmeVik.Model;

namespace TelmeVik.Engine 
{
	/// <summary>
	/// Delegate for AREngine ARItemsReceived callback
	/// </summary>
	/// <param name="items">list of ARItems contained in the POI messages</param>
	/// <param name="QueryDirectives">directives used to fetch the items</param>
	public delegate void ARItemsReceivedHandler( Collection<ARItem> items, Dictionary<string, Object> QueryDirectives );
}
