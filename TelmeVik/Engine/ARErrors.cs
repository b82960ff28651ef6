/*
 * Enumerates engine error conditions, numbered from zero with NoError.
 */
namespace TelmeVik.Engine
{
	/// <summary>
	/// Enumeration for different error conditions
	/// </summary>
	public enum ARErrors
	{
		NoError,
		HttpError,
		ParsingError,
		LayoutError,
		InvalidGPSError,
		FileOpenError,
		CategoryError,
		ZeroPOIError,
		/// <summary>
		/// Aliases from here on share values, so NetworkFailure equals HttpError and cannot be told
		/// apart.
		/// </summary>
		OK = NoError,
		NetworkFailure = HttpError,
		WebException = HttpError,
		Parse = ParsingError,
		APIParsingError = ParsingError,
		NoPOIfound = ZeroPOIError,
		NoPOIsPresent = ZeroPOIError
	}

} //namespace
