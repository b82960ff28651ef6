namespace TelmeVik.Model
{
	/// <summary>
	/// Interface through which the AR engine can extract a specific icon
	/// <remarks>
    /// Used in external POI delivery scenarios where the AR engine needs to
    /// implement an itemized lookup for a specific icon.
    /// </remarks>
	/// </summary>
	public interface IARIconHolder
	{
		/// <summary>
		/// Looks up one icon by its id, for POIs delivered from outside.
		/// </summary>
		string GetIcon(string id);
	}
}
