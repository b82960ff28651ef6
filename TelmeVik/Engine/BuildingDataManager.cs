using System;
using System.Collections.Generic;
using System.Linq;
using System.Device.Location;
using TelmeVik.Model;

namespace TelmeVik.Engine
{
	/// <summary>
	/// Building data management system
	/// </summary>
	internal class BuildingDataManager : TileBasedMeshBuildingSystem, IBuildingDataManager 
	{
		// required accuracy for building data fetch trigger
		public const double GPS_ACCURACY_THRESHOLD = 600.0;

		// special tile id value that indicates neighbour didn't need updating
		public const int POPULATED_TILE = -1;

		// tile data memory budget (~1MB)
		public const int MAX_3D_MESH_MEMORY_BUDGET = 1024 * 1024;       

		// number of times to retry if current tile fails to download
		public const int MAX_FAILED_DOWNLOAD_RETRIES = 2; 

		/// <summary>
		/// Event handler that notifies that a system has been updated
		/// </summary>
		public delegate void SystemUpdatedHandler();

		/// <summary>
		/// Event that is raised when the system has been updated
		/// </summary>
		public event SystemUpdatedHandler SystemUpdated;

		/// <summary>
		/// Event handler that notifies that a building coverage has been fetched
		/// </summary>
		public delegate void CentralTileAvailableHandler(bool isAvailable);

		/// <summary>
		/// Event that is raised when building coverage fetch completes
		/// </summary>
		public event CentralTileAvailableHandler CentralTileAvailable;

		/// <summary>
		/// Event handler to inform changes to occluding mesh fetch status
		/// </summary>
		public delegate void OcclusionStatusAvailableHandler(string status);

		/// <summary>
		/// Event to inform changes to occluding mesh fetch status
		/// </summary>
		public event OcclusionStatusAvailableHandler OcclusionStatusAvailable;

		// singleton instance
		private static IBuildingDataManager bmInstance;

		// indicates if the system is waiting for first accurate GPS fix
		private bool waitingForFirstAccurateGPS;

		// indicates if the system is waiting for a download to complete
		private bool waitingForTile;

		// indicates if new occluding tiles are available since start of the system
		private bool newTilesAvailable;

		/// <summary>
		/// Values double as row indexes into neighbour, so the order here must match that table row
		/// for row; CENTER must stay 0 and NORTHWEST must stay last because the state machine stops
		/// after it.
		/// </summary>
		public enum TriggerDetectionDirection
		{
			CENTER = 0,
			NORTH = 1,
			EAST = 2,
			NORTHEAST = 3,
			SOUTHEAST = 4,
			SOUTH = 5,
			SOUTHWEST = 6,
			WEST = 7,
			NORTHWEST = 8
		};

		/// <summary>
		/// Next neighbour slot that getNextTriggerTileId will hand out; advanced one step per call.
		/// </summary>
		private TriggerDetectionDirection triggerDetectionDirection;

		/// <summary>
		/// building mesh provider instance
		/// </summary>
		public static IBuildingDataManager DefaultInstance
		{
			// Creates the instance lazily with no locking, so the first access is expected from a
			// single thread.
			get
			{
				if (BuildingDataManager.bmInstance == null)
				{
					BuildingDataManager.bmInstance = new BuildingDataManager();
				}
				return BuildingDataManager.bmInstance;
			}
			internal set
			{
				BuildingDataManager.bmInstance = value;
			}
		}

		/// <summary>
		/// Every status gets an "occl" prefix, and failures also get "error:". The text is dropped
		/// when nobody subscribes.
		/// </summary>
		public void LogStatus(String status, bool success)
		{
			if(!success)
				status = "occl error: "+status;
			else
				status = "occl "+status;

			if (OcclusionStatusAvailable != null)
				OcclusionStatusAvailable(status);
		}
		
		/// <summary>
		/// Log status
		/// </summary>
		public void LogStatus(String status)
		{
			LogStatus(status,true);
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		public BuildingDataManager()
		{
			triggerDetectionDirection = TriggerDetectionDirection.CENTER;
			// Location updates are ignored until a fix reaches GPS_ACCURACY_THRESHOLD.
			waitingForFirstAccurateGPS = true;
		}

		/// <summary>
		/// Hook for tile request logging
		/// </summary>
		private static void debugTile(TileId requestTileId, GeoCoordinate loc)
		{
		}

		/// <summary>
		/// Prepare state machine for mesh download
		/// </summary>
		private void beginDataRequestTriggerDetection()
		{
			triggerDetectionDirection = TriggerDetectionDirection.CENTER;
		}

		/// <summary>
		/// Tile ids whose arrival must raise SystemUpdated right away. Only the centre and
		/// north-west requests are added, and only when they really go out.
		/// </summary>
		private List<TileId> triggerUI = new List<TileId>();    // tile ids for processing
		/// <summary>
		/// Reset on every new CENTER pass, so each position update allows the centre tile 2
		/// retries, which is 3 attempts in all.
		/// </summary>
		private int retryFailedRequest = MAX_FAILED_DOWNLOAD_RETRIES;       // retry count if request fails

		/// <summary>
		/// Row offsets, indexed by TriggerDetectionDirection: centre, N, E, NE, SE, S, SW, W, NW,
		/// as passed to makeTileIdFromLocOffset.
		/// </summary>
		public int[,] neighbour = {{0,0},{0,1},{1,0},{1,1},{1,-1},{0,-1},{-1,-1},{-1,0},{-1,1}};

		/// <summary>
		/// state machine to compute next tile id to be downloaded
		/// </summary>
		/// <param name="requiredTileId">on exit, indicates the next tile id to process</param>
		/// <returns>false when state machine has no more tiles to process, true otherwise</returns>
		private bool getNextTriggerTileId(ref TileId requiredTileId)
		{
			// Holds the tile lock so tile membership checks and state advances are not interleaved
			// with tile set changes.
			lock (TileLock)
			{
				// return if download of occlusion mesh is turned off
				if (ARSettings.DefaultInstance.OcclusionTilesToDownload == 0 || 																
					(ARSettings.DefaultInstance.OcclusionTilesToDownload == 1 && triggerDetectionDirection > 0 ||
					 // break state machine when we have covered all 9 neighbors
					 triggerDetectionDirection > TriggerDetectionDirection.NORTHWEST))
					return false;
				
				// The centre tile is always checked first, whatever slot is current, so a loaded
				// centre ends the pass when occlusion is off.
				TileId requestTile = makeTileIdFromLocOffset(locCur, neighbour[0,0], neighbour[0,1]);

				// abort download of centre tile if it's already populated
				// unless occlusion is turned on (basemap occlusion)
				if (!(ARSettings.DefaultInstance.OcclusionFeatureEnabled) &&
					 hasTileId(requestTile))
					return false;

				// A tile that is already present with at least one building becomes
				// POPULATED_TILE. The slot is still consumed, and the caller skips it without a
				// request.
				requestTile = makeTileIdFromLocOffset(locCur, neighbour[(int)triggerDetectionDirection,0], neighbour[(int)triggerDetectionDirection,1]);

				// don't retry download 
				if(hasTileId(requestTile)
					 && getTile(requestTile).Count > 0)
					requiredTileId = new TileId(POPULATED_TILE); 
				else
					requiredTileId = requestTile;
				
				// The start of a pass resets the retry budget and the arrival watch list.
				if (triggerDetectionDirection == TriggerDetectionDirection.CENTER)
				{
					AREngine.DefaultInstance.DebugLabel = "/OCC - Tiles DL so far:";
					retryFailedRequest = MAX_FAILED_DOWNLOAD_RETRIES;
					triggerUI.Clear();
				}
				
				// wait until north-west tile to raise trigger a
				if (triggerDetectionDirection == TriggerDetectionDirection.CENTER ||
					triggerDetectionDirection == TriggerDetectionDirection.NORTHWEST)
					if (requiredTileId.ToInt() != POPULATED_TILE)
						triggerUI.Add(requiredTileId);
				
				// Advances even for skipped tiles, so each call moves exactly one slot; past
				// NORTHWEST the next call returns false.
				triggerDetectionDirection += 1;

				return true;
			}
		}

		/// <summary>
		/// Update system with current location
		/// </summary>
		/// <param name="loc">Current location</param>
		public void updateSystem(GeoCoordinate loc)
		{
			if (!AREngine.DefaultInstance.BuildingDataAvailable)
				return;

			// Rejects the default (0,0) coordinate and Unknown as well as null, so a blank fix
			// cannot select tiles.
			if (loc == null || loc.Equals(new GeoCoordinate()) || loc == GeoCoordinate.Unknown)
			{
				LogStatus(String.Format("update system exited - invalid location"),false);
				return;
			}

			// ignore lat/long updates until first good fix
			if (waitingForFirstAccurateGPS)
			{
				// once we get the first good fix this stays turned off
				if (!Double.IsNaN(loc.HorizontalAccuracy) && loc.HorizontalAccuracy <= GPS_ACCURACY_THRESHOLD)
				{
					// One-shot latch: later fixes with worse accuracy are still accepted.
					waitingForFirstAccurateGPS = false;
				}
				else
				{
					return;
				}
			}

			LogStatus(String.Format("update system at loc={0}",loc));
			// locPrev must be captured before locCur is overwritten.
			locPrev = locCur;
			locCur = loc;

			updateWorld(loc);

			// fetch building mesh data using BING index (mesh data build algorithm)
			updateTileSystem(loc);

			// download next missing tile
			beginDataRequestTriggerDetection();
			// Id "0" tells TriggerNextTileDownload to run the state machine from CENTER instead of
			// retrying a given tile.
			TriggerNextTileDownload(new TileId(0));	// dummy tile id just to trigger next download
		}

		/// <summary>
		/// Downloads new tiles but only if no other request is pending
		/// </summary>
		/// <param name="requestTileId">location to download for</param>
		/// <returns>true if a download was triggered, false otherwise</returns>
		private bool performSafePackageGet(TileId requestTileId)
		{
			// POPULATED_TILE slots issue no request; " D" marks them in the debug label.
			if (requestTileId.ToInt() != POPULATED_TILE)
			{ 
				NokiaBuildingFetcher fetcher = new NokiaBuildingFetcher();
				if (!fetcher.PerformPackageGet(requestTileId))
					return false;

				// temporary logging
				debugTile(requestTileId, locCur);
				
				// Blocks further triggers until dataRequestCompleted clears it, so at most one
				// tile download is in flight.
				waitingForTile = true;

				return true;
			}
			AREngine.DefaultInstance.DebugLabel += " D";
			return false;
		}

		/// <summary>
		/// Triggers download of next segment of 3D mesh data if possible
		/// </summary>
		/// <returns>true if no downloads are pending and more need to happen, false otherwise</returns>
		private bool TriggerNextTileDownload(TileId retryTile)
		{
			if (waitingForTile)
				return true;			// no need to re-trigger download, something already is being downloaded

			// A non-"0" id is a retry of that exact tile and bypasses the state machine.
			if (retryTile.Id != "0")
			{
				if (performSafePackageGet(retryTile))
					return true;
			}
			else
			{
				// Loops past POPULATED_TILE slots until one tile really starts downloading or the
				// pass ends.
				TileId requestTileId = null;

				// try to trigger download until either no more data is needed or trigger succeeds
				while (getNextTriggerTileId(ref requestTileId))
				{
					// trigger the download
					if (performSafePackageGet(requestTileId))
						return true;
				}
			}
			
			// False means nothing is in flight and the pass has no more tiles to request.
			return false;
		}


		/// <summary>
		/// Shrinks mesh building collection to satisfy resorce requirements
		/// </summary>
		/// <param name="tileId">active tile</param>
		public void purgeForResourceLimits(TileId tileId)
		{
			// memory budget approach
			Queue<TileId> purgeQueue = new Queue<TileId>();
			// Distances are measured from curTileId, which can differ from the tile just
			// completed.
			TileId newTileId = curTileId;
			
			// The budget is rechecked for each entry, but tiles are only removed after the loop,
			// so one call can queue every far tile.
			foreach (KeyValuePair<String, TileCollectionOfBuildings> kvp in tileSet)
			{
				// if total memory size exceeds the mesh budget then throw out tiles outside
				// the neighbourhood, but never the active tile
				if (TotalConsumedMeshMemory > MAX_3D_MESH_MEMORY_BUDGET)
				{
					double dist = getTileDistance(kvp.Key, newTileId);
					// Over budget, only tiles beyond the neighbourhood are dropped, and never the
					// tile just completed.
					if (kvp.Key != tileId.Id && dist > getNeighborhoodSqTileDistance())
						purgeQueue.Enqueue(new TileId(kvp.Key)); 
				}
				// if total memory usage is still within the budget
				// then remove mesh buildings from far and away tiles
				else if (getTileDistance(kvp.Key, newTileId) > getMaxAllowedSqTileDistance())
				{
					purgeQueue.Enqueue(new TileId(kvp.Key));
				}
			}

			// remove tiles
			foreach (TileId tileIdToPurge in purgeQueue)
			{
				// Purging happens after enumeration, because removing from tileSet while iterating
				// it would throw.
				reset(tileIdToPurge);
			}
		}

		/// <summary>
		/// Call back from asynchronous download requestor
		/// </summary>
		/// <param name="tileId">Time identifier of download</param>
		/// <param name="successful">Whether download was successful</param>
		/// <param name="httpStatusCode">http status code from final HTTP response (200, 404 etc.)</param>
		public void dataRequestCompleted(TileId tileId, bool successful, int httpStatusCode)
		{
			// Cleared first so the TriggerNextTileDownload calls below can start another request.
			waitingForTile = false;

			// if the system has a new mesh tile, buildings from a tile furthest away will be removed,
			// if no. of buildings is too high
			if (successful)
			{
				// purge data only after the download has completed
				// to make sure the purging does NOT remove the CURRENT TILE before it's downloaded
				if (hasTileId(tileId))
				{
					// Runs only after the tile has landed, so the newly arrived tile cannot be
					// purged as absent.
					purgeForResourceLimits(tileId);
				}
			}
			
			string failedToDownloadStatus = "";
			if(!successful)
			{
				failedToDownloadStatus = String.Format("MDL failed:(code={0}-id={1})", httpStatusCode, tileId.Id);

				// if the tile was a partially downloaded tile or contained old data, empty it
				reset(tileId);
			}

			// if current tile was downloaded 
			TileId tid = makeTileIdFromLocOffset(locCur,
				neighbour[(int)TriggerDetectionDirection.CENTER, 0],
				neighbour[(int)TriggerDetectionDirection.CENTER, 1]);
			// A present centre tile counts as available even when the completion being handled was
			// a neighbour's failure.
			if (hasTileId(tid)) // was download of current tile successful
			{
				if(failedToDownloadStatus != "")
					LogStatus(failedToDownloadStatus,false);

				CentralTileAvailable(true);
			}
			else	// for neighbors (north,south,east,west)
			{
				// Only the centre tile is retried; failed neighbours simply fall through to the
				// next download.
				if (!successful && tileId.Id == tid.Id)
				{
					// retry current tile in an attempt to improve poor network performance
					// watch out for permanent network failures - don't want to keep trying forever
					if (retryFailedRequest > 0)
					{
						retryFailedRequest--;
						LogStatus(failedToDownloadStatus + String.Format("- retry attempt={0}", retryFailedRequest),false);

						// Returns straight away so the pass is not advanced while the centre is
						// being retried.
						TriggerNextTileDownload(tileId);
						return;
					}
					else
					{
						// Retries are used up: the centre is reported missing and the pass stops
						// here with no further downloads.
						CentralTileAvailable(false);

						AREngine.DefaultInstance.DebugLabel += " F";
						LogStatus(failedToDownloadStatus + String.Format(" - stop retries."));

						// raise building data change event
						if (SystemUpdated != null)
						{
							newTilesAvailable = false;
							SystemUpdated();
						}
						return;
					}
				}
			}
			if (successful)
			{
				newTilesAvailable = true;
				AREngine.DefaultInstance.DebugLabel += " S";
			}
			else
			{
				AREngine.DefaultInstance.DebugLabel += " F";
			}

			// trigger next download
			bool triggerStatus = TriggerNextTileDownload(new TileId(0));

			// The centre or north-west arrival raises SystemUpdated immediately, without waiting
			// for the whole pass.
			if (triggerUI.Contains(tileId))
			{
				triggerUI.Remove(tileId);
				if (SystemUpdated != null)
				{
					newTilesAvailable = false;
					SystemUpdated();
				}
			}
			// If no further downloads are pending act - we're here if the last tile has arrived
			// Note: only if there's a new tile available
			else if (!triggerStatus)
			{
				// At the end of a pass, an update is raised only if some download succeeded since
				// the last update.
				if (newTilesAvailable && SystemUpdated != null)
				{
					newTilesAvailable = false;
					SystemUpdated();
				}
			}


			String status = String.Format("mesh download for tileid={0} ok.", tileId.Id);
			LogStatus(status);
		}

		/// <summary>
		/// Cancel and clean any pending downloads
		/// </summary>
		/// <param name="tileId">Tile identifier</param>
		public void reset(TileId tileId)
		{
			if(clear(tileId))
				LogStatus(String.Format("reset meshes in tile {0}",tileId.Id));
		}

		/// <summary>
		/// Add building from a cs3d file
		/// </summary>
		/// <param name="bldName">building name</param>
		/// <param name="tileId">Tile id to add the building</param>
		/// <param name="data">file content</param>
		/// <param name="elementCount">file size on disk</param>
		public bool addCs3d(string bldName, TileId tileId, byte[] data, int elementCount)
		{
			// build a building from cs3 file content
			Building bld = new Building();
			// The data buffer holds the entry's real length, which can be shorter than the size in
			// the tar header.
			CLModelCS3D csModel = new CLModelCS3D();
			csModel.read(data, elementCount);
			bool success = bld.fromCs3d(bldName, csModel, getOrigin());
			if (success)
				addBuilding(bldName, bld, tileId);
			return success; 	
		}
	}
}
