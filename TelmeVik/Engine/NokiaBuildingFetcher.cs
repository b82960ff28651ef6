using System;
using System.Device.Location;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.Threading;
using System.IO;
using Microsoft.Phone.Controls;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace TelmeVik.Engine
{
	/// <summary>
	/// 3D Building Fetcher
	/// </summary>
	internal class NokiaBuildingFetcher
	{
		/// <summary>
		/// Event handler that notifies that new building data is available
		/// </summary>
		public delegate void BuildingDataAvailableHandler(bool isAvailable);

		/// <summary>
		/// Event that is raised when new building data is available
		/// </summary>
		public event BuildingDataAvailableHandler BuildingDataAvailable;
		
		// if http request times out before zip package is downloaded
		private const int CLIENT_TIMED_OUT = 90;

		// if HttpWebResponse instance is null
		private const int NULL_WEB_EXCEPTION = 91;

		// if some other null reference pops
		private const int CATCH_ALL_EXCEPTION = 92;

		// if the package could not be unzipped or read
		private const int FAILED_TO_UNZIP_OR_READ = 93;
		
		/// async object with both request and tile Id (pending tile download request)
		private class LocalAsyncState
		{
			/// <summary>
			/// Kept with the tile id so a callback can tell whether it still belongs to the latest
			/// request.
			/// </summary>
			public WebRequest webRequest;
			public TileId tileId;
		}

		private WebRequest currentBldCoverageRequest;		
		private WebRequest currentBldDataRequest;

		// indicates if the request timed out
		private bool timedOut;

		// currently active tile id
		private TileId currentTileId;

		// timer to kill download if it's taking too long
		private System.Threading.Timer tmr;

		// guards the check and set of timedOut between the timer and the response thread
		private readonly object timeoutLock = new object();

		/// <summary>
		/// unzip and submit 3D mesh tile completes
		/// </summary>
		/// <param name="fileName">file name inside tar.gz archive</param>
		/// <param name="tileId">indicates which tile the data belongs to</param>
		/// <param name="buffer">contents of the unzipped file</param>
		/// <param name="size">size of the unzipped file on disk</param>
		static void ExtractBldData(string fileName, TileId tileId, byte[] buffer, int size)
		{		
			// Runs on the web response thread; its exceptions reach
			// DecompressTarGzipBuildingPackage and count as an unzip failure.
			BuildingDataManager.DefaultInstance.addCs3d(fileName, tileId, buffer, size);
		}
		
		/// <summary>
		/// Begin a web request to get a 3D mesh for a specific row, col, zoom
		/// </summary>
		/// <param name="tileId">identifier of the tile</param>
		/// <returns>false if the request could not even be triggered, true otherwise</returns>
		public bool PerformPackageGet(TileId tileId)
		{
			// An empty URL means the tile id could not be mapped, and no request is made.
			string requestStr = BingMapsTileSystem.getBuildingPackageURL(tileId.Id);

			// if the tile id was rubbish, no point in making a http request
			if (requestStr.Length == 0)
				return false;

			// Request tar gzipped package
			WebRequest request = WebRequest.Create(requestStr);
			request.Method = "GET";
			
			// save it away so we can start a new request
			currentBldDataRequest = request;

			// current tile id
			currentTileId = new TileId(tileId.Id);

			// start timer that will kill this request asynchronously if it goes beyond X seconds
			// This seems to help when the timeout from http request itself doesn't get hit
			// The previous request's timer is disarmed first, so it cannot abort this request.
			if (tmr != null)
				tmr.Dispose();
			tmr = new System.Threading.Timer(tmr_Tick);
			// timer has not yet timed out
			timedOut = false;
			// A period of 0 makes the timer fire once, after TileDownloadTimer seconds.
			tmr.Change(TimeSpan.FromSeconds(Convert.ToDouble(ARSettings.DefaultInstance.TileDownloadTimer)),
					   TimeSpan.FromMilliseconds(0));

			// async call back
			LocalAsyncState parameter = new LocalAsyncState();
			parameter.webRequest = request;
			parameter.tileId = new TileId(tileId.Id);
			request.BeginGetResponse(ReadTileBldDataResponse, parameter);

			return true;
		}

		private void tmr_Tick(object status)
		{
			lock (timeoutLock)
			{
				if (!timedOut)
				{
					// timedOut serves as a one-shot claim shared with ReadTileBldDataResponse.
					// Whichever runs first reports completion, so dataRequestCompleted is not called
					// twice for one request.
					timedOut = true;
					tmr.Dispose();
					currentBldDataRequest.Abort();
					
					BuildingDataManager.DefaultInstance.dataRequestCompleted(currentTileId, false, CLIENT_TIMED_OUT);
				}
			}
		}

		/// <summary>
		/// Async method when a 3D data tile request completes 
		/// </summary>
		/// <param name="res">server response</param>
		void ReadTileBldDataResponse(IAsyncResult res)
		{
			LocalAsyncState state = (LocalAsyncState) res.AsyncState;
			HttpWebRequest request = (HttpWebRequest) state.webRequest;
			HttpWebResponse response = null;
			Stream receiveStream = null;			// zip file from HTTP mesh download

			lock (timeoutLock)
			{
				// Drops responses that arrive after the timeout or that belong to a request already
				// replaced by a newer one.
				if (timedOut || !currentBldDataRequest.Equals(request))
					return;

				// Claims the completion before disarming the timer, so tmr_Tick becomes a no-op.
				timedOut = true;
			}
			tmr.Dispose();

			try
			{

				// end header read and start content read
				response = (HttpWebResponse)request.EndGetResponse(res);
				receiveStream = response.GetResponseStream();

				// submit content for processing				
				DecompressTarGzipBuildingPackage(state.tileId, receiveStream, response.StatusCode);
			}
			catch (ThreadAbortException) { }

			catch (WebException we)
			{
				// HTTP error statuses such as 404 arrive as WebException with a response, and
				// their real code is passed on.
				if (we.Response != null)
					BuildingDataManager.DefaultInstance.dataRequestCompleted(state.tileId, false,
																			 (int)((HttpWebResponse)we.Response).
																				 StatusCode);
				else
					BuildingDataManager.DefaultInstance.dataRequestCompleted(state.tileId, false, NULL_WEB_EXCEPTION);
			}
			catch (Exception) 
			{
				BuildingDataManager.DefaultInstance.dataRequestCompleted(state.tileId, false, CATCH_ALL_EXCEPTION);
			}
			finally
			{
				// Closing the response closes its stream and frees the connection.
				if (response != null)
					response.Close();
			}
		}		
		
		/// <summary>
		/// Decompress a mesh package (in .targzip format)
		/// </summary>
		/// <param name="tileId">identifier of tile</param>
		/// <param name="zipStream">zip content as a stream</param>
		/// <param name="httpStatusCode">http status code from final HTTP response (200, 404 etc.)</param>
		private static void DecompressTarGzipBuildingPackage(TileId tileId, Stream zipStream, HttpStatusCode httpStatusCode)
		{
			// gzip filter
			try
			{
				Stream gzipStream = new GZipInputStream(zipStream);
				TarInputStream tarStream = new TarInputStream(gzipStream);
			
				TarEntry tarEntry;
				while ((tarEntry = tarStream.GetNextEntry()) != null)
				{
					// get size and read file
					if (tarEntry.Size < 0 || tarEntry.Size > int.MaxValue)
						throw new IOException("Invalid tar entry size");
					// The range check above keeps this cast from overflowing.
					int fileSize = (int)tarEntry.Size;
					byte[] buffer = ReadEntryData(tarStream, fileSize);
					// The real number of bytes read replaces the header size, because a truncated
					// stream returns less.
					fileSize = buffer.Length;

					// process data
					ExtractBldData(tarEntry.Name, tileId, buffer, fileSize);
				}
				// Reported only after every entry has been added, so the tile is complete when
				// purging runs.
				BuildingDataManager.DefaultInstance.dataRequestCompleted(tileId, true, (int)httpStatusCode);
			}
			catch (Exception) // any error/exception that may occur during this zip/unzip operation
			{
				// Any failure, including one from a partly read archive, is reported as code 93,
				// and the tile is then reset.
				BuildingDataManager.DefaultInstance.dataRequestCompleted(tileId, false, FAILED_TO_UNZIP_OR_READ);
			}
		}

		/// <summary>
		/// Read the current tar entry, growing the buffer only as data actually arrives
		/// </summary>
		/// <param name="tarStream">tar stream positioned at the entry content</param>
		/// <param name="declaredSize">entry size given in the tar header</param>
		/// <returns>contents of the entry</returns>
		private static byte[] ReadEntryData(TarInputStream tarStream, int declaredSize)
		{
			using (MemoryStream entryData = new MemoryStream())
			{
				// Reads 4 KB at a time so that a large declared size does not allocate its whole
				// buffer up front. For example, 10000 bytes takes three reads: 4096, 4096 and
				// 1808.
				byte[] chunk = new byte[4096];
				int remaining = declaredSize;
				while (remaining > 0)
				{
					int read = tarStream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
					// Stops early if the stream ends, and returns only what arrived.
					if (read <= 0)
						break;
					entryData.Write(chunk, 0, read);
					remaining -= read;
				}
				return entryData.ToArray();
			}
		}

		/// <summary>
		/// Test if Building data exists for a location
		/// </summary>
		/// <param name="deviceLoc">location to check</param>
		public void CheckBuildingDataAvalability(GeoCoordinate deviceLoc)
		{
			// level 15 for building coverage / tile data
			string qKey = BingMapsTileSystem.LatLongToQuadKey(deviceLoc.Latitude, deviceLoc.Longitude, 15);

			// Use tile index and not building tile for the building coverage call
			// because building tiles - takes too long time
			string url = BingMapsTileSystem.getBuildingIndexURL(qKey);

			// if the tile id was rubbish, no point in making a http request
			if (url.Length == 0)
			{
				// Subscribers always get one answer, even when no request is sent.
				if (BuildingDataAvailable != null)
					BuildingDataAvailable(false);
				return;
			}

			WebRequest request = WebRequest.Create(url);
			request.Method = "GET";		

			// only check status of the latest request
			currentBldCoverageRequest = request;

			// async call back
			LocalAsyncState state = new LocalAsyncState();
			state.webRequest = request;
			request.BeginGetResponse(ReadBldCoverageResponse, state);
		}

		/// <summary>
		/// Operation completion callback when checking data availability
		/// </summary>
		/// <param name="res">Result of the operation</param>
		void ReadBldCoverageResponse(IAsyncResult res)
		{
			LocalAsyncState state = (LocalAsyncState)res.AsyncState;
			HttpWebRequest request = (HttpWebRequest)state.webRequest;

			// Only the most recent coverage check reports, so older answers are dropped.
			if (!currentBldCoverageRequest.Equals(request))
				return;

			try
			{
				// we don't really need the response, just the exception if any for unavaialbility checks
				request.EndGetResponse(res).Close();

				if (BuildingDataAvailable != null)
					BuildingDataAvailable(true);
			}		
			// if server sent back invalid data 
			catch (ArgumentException)
			{
				if (BuildingDataAvailable != null)
					BuildingDataAvailable(false);
			}
			// if the call should not have been made 
			catch (System.InvalidOperationException)
			{
				if (BuildingDataAvailable != null)
					BuildingDataAvailable(false);
			}
			// if the http method is missing
			catch (NotImplementedException)
			{
				if (BuildingDataAvailable != null)
					BuildingDataAvailable(false);
			}
			// if server returned404 data not found
			catch (Exception)
			{
				// Every failure, including a 404 raised as WebException, counts as no data for
				// this location.
				if (BuildingDataAvailable != null)
					BuildingDataAvailable(false);
			}
		}
	}
}
