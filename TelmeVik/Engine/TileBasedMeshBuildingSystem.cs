using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Device.Location;

namespace TelmeVik.Engine
{
    /// <summary>
    /// provides building resources in tile-based structures
    /// </summary>
    class TileBasedMeshBuildingSystem : Occlusion3dWorldSpace
    {
        /// <summary>
        /// counts the total amount of memory consumed by meshes
        /// </summary>
        public UInt32 TotalConsumedMeshMemory { get; set; }

        /// <summary>
        /// current tile id
        /// </summary>
        public TileId curTileId;

        /// <summary>
        /// current cell x
        /// </summary>
        public Int64 globalCellX;

        /// <summary>
        /// current cell y
        /// </summary>
        public Int64 globalCellY;

        /// <summary>
        /// geocoordinates for curTileId (static for now)
        /// </summary>
        public GeoCoordinate locCur = new GeoCoordinate(0.0, 0.0);

        /// <summary>
        /// helper
        /// </summary>
        public GeoCoordinate locPrev = new GeoCoordinate(0.0, 0.0);

        /// <summary>
        /// set of all tiles of buildings
        /// </summary>
        public Dictionary<string, TileCollectionOfBuildings>
            tileSet = new Dictionary<string, TileCollectionOfBuildings>();

        /// <summary>
        /// constructor
        /// </summary>
        public TileBasedMeshBuildingSystem()
        {
            TotalConsumedMeshMemory = 0;
            curTileId = new TileId(0);
            globalCellX = globalCellY = 0;
        }

        /// <summary>
        /// inherited functionality, get the TileCollectionOfBuildings instance of a given TileId
        /// </summary>
        /// <param name="tid">tile id</param>
        /// <returns>instance</returns>
        public TileCollectionOfBuildings getTile(TileId tid)
        {
            // we use the static TileLock to control access of all tiles in all instances of TileBasedMeshBuildingSystem
            // as loader threads invoke writing data into it, so they use the same lock object to guarantee "multi-threaded" data safety 
            lock (TileLock)
            {
                // Throws KeyNotFoundException for an unknown id; check with hasTileId first.
                return this.tileSet[tid.Id];
            } // end of lock 
        }

        /// <summary>
        /// object for synchronizing tile access between data producing thread (CS3DLoader) and main thread (this class)
        /// </summary>
        public static object TileLock
        {
            get
            {
                return tileLock;
            }
        }

        /// <summary>
        /// tile lock static
        /// </summary>
        private static object tileLock = new object();

        /// <summary>
        /// check if tile has been loaded
        /// </summary>
        /// <param name="tileId">id of query</param>
        /// <returns>yes or no</returns>
        public bool hasTileId(TileId tileId)
        {
            // we use the static TileLock to control access of all tiles in all instances of TileBasedMeshBuildingSystem
            // as loader threads invoke writing data into it, so they use the same lock object to guarantee "multi-threaded" data safety  
            lock (TileLock)
            {
                // A key whose value is null (a cleared tile) counts as not loaded.
                return this.tileSet != null && this.tileSet.ContainsKey(tileId.Id) && this.tileSet[tileId.Id] != null;
            } // end of lock
        }

        /// <summary>
        /// give the metric size of a tile at a given geo coordinate
        /// </summary>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public static void getTileSize(double lat, double lon, out double width, out double height)
        {
            BingMapsBuildingResourceLocator.getTileSize(lat, lon, out width, out height);
        }

        public int getNeighborhoodSqTileDistance()
        {
            // height, and position ar static, while width of tile is variable

            double neighborhoodSphere = 600; //in metric distance, => radius of loaded spheres of tiles

            double width, height;
            TileBasedMeshBuildingSystem.getTileSize(this.locCur.Latitude, this.locCur.Longitude, out width, out height);

            // Tile radius squared, compared against squared tile distances. At the equator with
            // about 305 m tiles: (600/305)^2 * 2, roughly 7.7, truncated to 7.
            double tileWidthNeighborhood = neighborhoodSphere / width;
            double tileHeightNeighborhood = neighborhoodSphere / height;

            return (int)(tileWidthNeighborhood * tileWidthNeighborhood + tileHeightNeighborhood * tileHeightNeighborhood);
        }

        // adaptive threshold depending on distance of Tiles in metric space
        public int getMaxAllowedSqTileDistance()
        {
            // height, and position ar static, while width of tile is variable

            double sphere = 1300;

            double width, height;
            TileBasedMeshBuildingSystem.getTileSize(this.locCur.Latitude, this.locCur.Longitude, out width, out height);

            // Same formula with 1300 m: (1300/305)^2 * 2, roughly 36.3, truncated to 36.
            double tileWidthNeighborhood = sphere / width;
            double tileHeightNeighborhood = sphere / height;

            return (int)(tileWidthNeighborhood * tileWidthNeighborhood + tileHeightNeighborhood * tileHeightNeighborhood);
        }

        // index, which is equal to tile coordinates
        public static int getTileDistance(TileId id1, TileId id2)
        {
            return BingMapsBuildingResourceLocator.getSquareDistByCellId(id1, id2);
        }

        // index, which is equal to tile coordinates
        public static int getTileDistance(String id1Id, TileId id2)
        {
            TileId id1 = new TileId(id1Id);
            return BingMapsBuildingResourceLocator.getSquareDistByCellId(id1, id2);
        }

        public static TileId makeTileIdFromLocOffset(GeoCoordinate loc, int dirOffX, int dirOffY)
        {
            Int32 cellX, cellY;
            BingMapsBuildingResourceLocator.getCellCoordiate(loc.Latitude, loc.Longitude, out cellX, out cellY);
            // The Y offset is subtracted because tile Y grows southward, so a positive dirOffY
            // means north.
            return BingMapsBuildingResourceLocator.getCellId(cellX + dirOffX, cellY - dirOffY);
        }

        /// <summary>
        /// while runtime: clear tile specified with tileId, if tileId is available
        /// </summary>
        /// <param name="tileId"></param>
        /// <returns>true on success, false otherwise</returns>
        public bool clear(TileId tileId)
        {
            // we use the static TileLock to control access of all tiles in all instances of TileBasedMeshBuildingSystem
            // as loader threads invoke writing data into it, so they use the same lock object to guarantee "multi-threaded" data safety  
            lock (TileLock)
            {
                // Monitor locks are reentrant, so the nested locks taken by hasTileId and getTile
                // do not deadlock. Tiles with no buildings are left as they are and the method
                // returns false.
                if (this.hasTileId(tileId) && this.getTile(tileId).Count > 0)
                {
                    this.TotalConsumedMeshMemory -= this.getTile(tileId).ConsumedMeshMemory;
                    this.getTile(tileId).ConsumedMeshMemory = 0;
                    this.getTile(tileId).Clear();

                    // The key is kept with a null value rather than removed, so enumeration in
                    // getBuildingSet skips it.
                    tileSet[tileId.Id] = null;
                    return true;
                } // end if tile exists
            } // end of lock
            return false;
        }

        /// <summary>
        /// Ascending order by distance to the device; equal distances give no stable order, since
        /// List.Sort is unstable.
        /// </summary>
        private static int CompareByDistanceToDevice(Building x, Building y)
        {
            if (x.DistanceToDevice == y.DistanceToDevice)
            {
                return 0;
            }
            else if (x.DistanceToDevice > y.DistanceToDevice)
            {
                return 1;
            }
            return -1;
        }

        public int getTotalBuildingCount()
        {
            int total = 0;
            // Loader threads add and clear tiles under TileLock, so the count takes it as well.
            lock (TileLock)
            {
                foreach (KeyValuePair<string, TileCollectionOfBuildings> t in this.tileSet)
                {
                    TileCollectionOfBuildings tile = t.Value;
                    if (tile != null)
                    {
                        total += tile.Count;
                    }
                }
            } // end of lock
            return total;
        } // end of getTotalBuildingCount

        public Collection<TileCollectionOfBuildings> getBuildingSet(GeoCoordinate devLoc)
        {
            // we use the static TileLock to control access of all tiles in all instances of TileBasedMeshBuildingSystem
            // as loader threads invoke writing data into it, so they use the same lock object to guarantee "multi-threaded" data safety  
            lock (TileLock)
            {
                // Tiles whose squared tile distance to curTileId is below this threshold are
                // returned.
                int thresh = getMaxAllowedSqTileDistance();

                Collection<TileCollectionOfBuildings> ans = new Collection<TileCollectionOfBuildings>();
                if (this.tileSet == null) return null;
                foreach (KeyValuePair<string, TileCollectionOfBuildings> tile in this.tileSet)
                {
                    if (tile.Value != null)
                    {
                        int dist = getTileDistance(tile.Key, this.curTileId);
                        if (dist < thresh)
                        {
                            // Only the device's own tile (distance 0) gets distances and sorting;
                            // buildings in other tiles keep stale DistanceToDevice values.
                            if (dist < 1)
                            {
                                // compute distance of buildings to device
                                foreach (Building bld in tile.Value)
                                {
                                    bld.DistanceToDevice = devLoc.GetDistanceTo(bld.GeoRef);
                                } // end of foreach(building in tile)
                                // and sort them by distance
                                tile.Value.Sort(CompareByDistanceToDevice);
                            }
                            ans.Add(tile.Value);
                        } // end if tile is within range
                    } // end if tile is not null
                } // end of foreach(tile)
                return ans;
            } // end of lock
        } // end of getBuildingSet() 
        /// <summary>
        /// naming: every system has its own origin
        /// </summary>
        /// <returns></returns>
        public GeoCoordinate getOrigin()
        {
            return this.origin;
        } // end of getOrigin()


        /// <summary>
        /// add a building presented in lat/lon notation to the tile specified by tileId
        /// </summary>  
        /// <param name="bldName">name of building</param>
        /// <param name="bld">building</param>
        /// <param name="tileId">corresponsing tileId converted by current location of device</param>
        public void addBuilding(string bldName, Building bld, TileId tileId)
        {
            // we use the static TileLock to control access of all tiles in all instances of TileBasedMeshBuildingSystem
            // as loader threads invoke writing data into it, so they use the same lock object to guarantee "multi-threaded" data safety  
            lock (TileLock)
            {
                TileCollectionOfBuildings tile;
                // add building to tile
                if (!this.tileSet.TryGetValue(tileId.Id, out tile) || tile == null) // tile does not exist yet
                {
                    tile = new TileCollectionOfBuildings();
                    tileSet[tileId.Id] = tile;
                }
                tile.Add(bld);

                // maintain to show memory consumption of meshes stats
                tile.ConsumedMeshMemory += bld.MemSize;
                this.TotalConsumedMeshMemory += bld.MemSize;
                bld.Name = bldName;
                // merge only if BB is there
                if (tile.BoundingBox == null)
                {
                    tile.BoundingBox = new AABoundingBox(bld.BoundingBox);
                }
                else
                {
                    tile.BoundingBox.Merge(bld.BoundingBox);
                }
            }
        } // end of addBuilding

        public void updateTileSystem(GeoCoordinate loc)
        {
            // Only the current tile id changes; the world origin and viewer are updated through
            // updateWorld.
            curTileId = TileBasedMeshBuildingSystem.makeTileIdFromLocOffset(loc, 0, 0);
        }
    }
}
