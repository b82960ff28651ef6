using System;

using System.Collections.Generic;
using System.Collections.ObjectModel;

using TelmeVik.Model;

namespace TelmeVik.Engine 
{
	/// <summary>
	/// Delegate for ARItemsUpdated event
	/// </summary>
	/// <param name="arItems"> 
	/// Collection of available AR items
	/// </param>
	/// <param name="queryDirectives"> 
	/// Directives used to fetch the ARItems from the server
	/// </param>
	public delegate void ARItemsUpdate( Collection<ARItem> arItems, Dictionary<string, Object> queryDirectives);

} //Namespace
