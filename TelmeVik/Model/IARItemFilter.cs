using System;

using System.Collections.ObjectModel;

namespace TelmeVik.Model
{
	/// <summary>
	/// Interface that should be implemented by Occlusion filters
	/// </summary>
	public interface IARItemFilter
	{
		/// <summary>
		/// Filters live in IAREngine.ARItemFilters, an ObservableCollection, so adding one raises
		/// change notifications.
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Applies the filter to the given items.
		/// </summary>
		/// <param name="POItems"> 
		/// vector of ARItems
		/// </param>
		Collection<String> ApplyFilter(Collection<ARItem> POItems);

		bool ExecuteOnChange { get; set; }
	}
}
