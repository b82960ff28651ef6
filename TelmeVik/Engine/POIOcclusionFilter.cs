namespace TelmeVik.Engine
{
    using System;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using Microsoft.Xna.Framework;
    using TelmeVik.Model;

    ///////////////////////////////////////////////////////////////////////////
    // POIOcclusionFilter
    ///////////////////////////////////////////////////////////////////////////
    /// <summary>   POI Occlusion Filter.   </summary>
    internal class POIOcclusionFilter
    {
        /// <summary>
        /// Guards the camera position, line of sight and each pass over the POI list, so that two
        /// ApplyFilter calls never interleave their writes to the shared cameraPosition.
        /// </summary>
        object lockFilter = new object();
        /// <summary>   The camera position.    </summary>
        private Vector3 cameraPosition;

        /// <summary>   The los. </summary>
        private Vector3 los;

        /// <summary>   The epsilon. </summary>
        private float EPS;

        /// <summary>   Initializes a new instance of the POIOcclusionFilter class. </summary>
        internal POIOcclusionFilter()
        {
            cameraPosition.X = 0.0f; cameraPosition.Y = 0; cameraPosition.Z = 0.0f;
            los.X = 0.0f; los.Y = 0; los.Z = 0;
        }

        /// <summary>   Obtain the position in meters in the world coordinate system,     based on the glat/glon coordinates of the POI and the world origin.  </summary>
        /// <param name="lat"> The latitude.   </param>
        /// <param name="lon">    The longitude.  </param>
        /// <returns>   The world position.</returns>
        private static Vector3 GetWorldPosition(double lat, double lon)
        {
            Vector3 v = new Vector3();

            // we need to use distance in meters for the occlusion filter to work API: use a GeoCoordinate as a pivot 
            //point and compute distances in meters
            GeoCoordinate geoCoordPivot = new GeoCoordinate(lat, lon);
            // Every world position is measured from this one shared origin, so the camera and the
            // POIs share one frame only while the origin stays unchanged between their
            // conversions.
            GeoCoordinate worldOrigin = BuildingDataManager.DefaultInstance.getOrigin();

            // y-axis is pointing *opposite* to z-axis
            double d_lon = worldOrigin.Longitude - geoCoordPivot.Longitude;
            // The differences are taken origin minus point, so a point east or north of the origin
            // gives a negative difference and a positive sign after the flip below.
            double d_lat = worldOrigin.Latitude - geoCoordPivot.Latitude;
            int sign_d_lon = Math.Sign(d_lon);
            int sign_d_lat = Math.Sign(d_lat);

            // the vector from the geoCoordPivot to the world origin 
            // has to point in the negative X-Z quadrant
            float xsign = -sign_d_lon;
            // Negating the signs puts points east of the origin at positive X and points north of
            // it at positive Z; a point on the origin's meridian or parallel gets a sign of zero
            // on that axis.
            float zsign = -sign_d_lat;

            // calculate the coordinates of geoCoordinatePivot relative to the world origin
            // only along z axis
            /////////////////////////////////////////////////////////
            GeoCoordinate c0 = new GeoCoordinate(lat, lon);
            // Holding the longitude at the origin's value leaves only the latitude offset, so the
            // distance is the north-south span in meters.
            c0.Longitude = worldOrigin.Longitude;
            v.Z = (float)worldOrigin.GetDistanceTo(c0) * zsign;
            /////////////////////////////////////////////////////////

            // calculate the coordinates of geoCoordinatePivot relative to the world origin
            // only along x axis
            /////////////////////////////////////////////////////////
            GeoCoordinate c1 = new GeoCoordinate(lat, lon);
            // Holding the latitude at the origin's value leaves only the longitude offset, so the
            // distance is the east-west span along the origin's parallel.
            c1.Latitude = worldOrigin.Latitude;
            v.X = (float)worldOrigin.GetDistanceTo(c1) * xsign;
            /////////////////////////////////////////////////////////

            // there is no difference in altitude, so forget about y for now
            v.Y = 0;

            return v;
        }

        /// <summary>   Obtain the position in meters in the world coordinate system,     based on the glat/glon coordinates of the POI and the world origin.  </summary>
        /// <param name="geo">  The geo.    </param>
        /// <returns>   The world position.</returns>
        private static Vector3 GetWorldPosition(GeoCoordinate geo)
        {
            return GetWorldPosition(geo.Latitude, geo.Longitude);
        }

        /// <summary>   Estimate eps.    </summary>
        private void estimateEPS()
        {
            // Caps the halving loop so it ends even if halving never reaches zero.
            const int MAX_ITER = 100000;
            int c = 0;
            EPS = 0.0001f;
            // Halves EPS until one more halving would give zero, which leaves EPS at the smallest
            // positive float that this halving chain can reach.
            while ((EPS / 2.0f) > 0.0f)
            {
                if (c++ > MAX_ITER)
                {
                    break;
                }
                EPS /= 2.0f;
            }

            // Falls back to a fixed tolerance if the loop somehow ended at zero, since a zero EPS
            // would make the parallel test below never fire.
            if (EPS == 0.0f)
            {
                EPS = 1e-09f;
            }
        }

        /// <summary>   Line facet. </summary>
        /// <param name="p1">   The first position.  </param>
        /// <param name="p2">   The second position. </param>
        /// <param name="pa">   The pa. </param>
        /// <param name="pb">   The pb. </param>
        /// <param name="pc">   The pc. </param>
        /// <returns>   true if it succeeds, false if it fails. </returns>
        public bool LineFacet(Vector3 p1, Vector3 p2, Vector3 pa, Vector3 pb, Vector3 pc)
        {
            float v, s, t;
            Vector3 n = new Vector3();
            Vector3 p3d = new Vector3();
            Vector3 v1 = new Vector3();
            Vector3 v2 = new Vector3();
            Vector3 v3 = new Vector3();

            // normal of plane
            n.X = ((pb.Y - pa.Y) * (pc.Z - pa.Z)) - ((pb.Z - pa.Z) * (pc.Y - pa.Y));
            n.Y = ((pb.Z - pa.Z) * (pc.X - pa.X)) - ((pb.X - pa.X) * (pc.Z - pa.Z));
            n.Z = ((pb.X - pa.X) * (pc.Y - pa.Y)) - ((pb.Y - pa.Y) * (pc.X - pa.X));
            n.Normalize();

            // Plane constant d in n·x + d = 0, worked out from vertex pa.
            v = -n.X * pa.X - n.Y * pa.Y - n.Z * pa.Z;

            // EPS is estimated lazily on the first call and then reused for every call after it.
            if (EPS == 0.0f)
            {
                estimateEPS();
            }

            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float dz = p2.Z - p1.Z;

            // if normal and the line segment are // 
            s = (n.X * dx + n.Y * dy + n.Z * dz + 0);
            // A near-zero dot product means the segment runs parallel to the facet plane, so there
            // is no single crossing point.
            if (Math.Abs(s) < EPS)
            {
                return false;
            }

            float val = Vector3.Dot(n, p1);

            float numer = v + val;

            // t is the fraction along p1→p2 where the line meets the plane; t = 0.5 means the
            // middle of the segment.
            t = (-numer / s);

            p3d.X = p1.X + t * dx;
            p3d.Y = p1.Y + t * dy;
            p3d.Z = p1.Z + t * dz;

            // Only crossings between the two end points count; a hit behind the camera or beyond
            // the target does not block it.
            if (t < 0.0f || t > 1.0f)
            {
                return false;
            }

            // compute whether the line intersects the facet.
            v1.X = pa.X - p3d.X;
            v1.Y = pa.Y - p3d.Y;
            v1.Z = pa.Z - p3d.Z;
            v1.Normalize();

            v2.X = pb.X - p3d.X;
            v2.Y = pb.Y - p3d.Y;
            v2.Z = pb.Z - p3d.Z;
            v2.Normalize();

            v3.X = pc.X - p3d.X;
            v3.Y = pc.Y - p3d.Y;
            v3.Z = pc.Z - p3d.Z;
            v3.Normalize();

            double ang1 = Vector3.Dot(v1, v2);
            double ang2 = Vector3.Dot(v2, v3);
            double ang3 = Vector3.Dot(v3, v1);
            // Rounding can push a dot product of unit vectors just above 1, and Math.Acos returns
            // NaN there.
            if (ang1 > 1.0)
            {
                ang1 = 1.0;
            }

            if (ang2 > 1.0)
            {
                ang2 = 1.0;
            }

            if (ang3 > 1.0)
            {
                ang3 = 1.0;
            }

            // For a point inside the triangle, the three angles it makes with the vertices add up
            // to 360 degrees; for a point outside, the sum is smaller.
            double sum_angle = Math.Acos(ang1) + Math.Acos(ang2) + Math.Acos(ang3);
            double angle = sum_angle * 180 / Math.PI;

            // If angle is not 360, then the d3point is not inside the facet
            double ANGLE_ERROR = 0.035;

            // The tolerance is in degrees, so points on or very near an edge still count as
            // inside.
            if (Math.Abs(angle - 360.0) > ANGLE_ERROR)
            {
                return false;
            }

            return true;
        }

        /// <summary>   Check poi 3D plane occlusion.    </summary>
        /// <param name="cameraPosition">   The camera position.    </param>
        /// <param name="cameraPoiDir"> The camera poi dir. </param>
        /// <param name="v0">   The v 0.    </param>
        /// <param name="v1">   The first Vector3D.   </param>
        /// <param name="v2">   The second Vector3D.  </param>
        /// <returns>   true if it succeeds, false if it fails. </returns>
        private bool CheckPoi3dPlaneOcclusion(Vector3 cameraPosition, Vector3 cameraPoiDir, Vector3 v0, Vector3 v1, Vector3 v2)
        {
            if (LineFacet(cameraPosition, cameraPoiDir, v0, v1, v2))
            {
                return true;
            }

            return false;
        }

        /// <summary>   Check if the triangle is a valid target of occlusion calculations.
        ///             Current implementation is based on its compliance to building façade criteria.
        ///             i.e., angle between unit normal vector is not 
        ///             perpendicular of pointing downward  to the triangle 
        ///             and the average point of the triangle.
        /// </summary>
        /// <param name="camPos">   The camera position. </param>
        /// <param name="v0">   The v 0.    </param>
        /// <param name="v1">   The first Vector3D.   </param>
        /// <param name="v2">   The second Vector3D.  </param>
        /// <returns>   true if it succeeds, false if it fails. </returns>
        internal static bool IsBuildingFacadeTriangleVisibleFromViewer(Vector3 camPos, Vector3 v0, Vector3 v1, Vector3 v2)
        {
            Vector3 av = (v0 + v1 + v2) / 3;  // average position is the average position of the 3 vertices of the triangle.
            Vector3 pDir = av - camPos; // direction is the camera to triangle average vector          
            // The sign of this normal depends on the winding order of the vertices; reversing the
            // winding flips the result of the facing test below.
            Vector3 n = -(Vector3.Cross((v0 - v1), (v0 - v2))); // outward normal for the triangle, (or edge between camera and av in 2D)
            float d = Vector3.Dot(n, pDir) / (n.Length() * pDir.Length());  // normalize the inner dot product

            // A positive cosine means the normal points away from the camera. Those triangles are
            // reported as not visible, and the caller then runs the occlusion test only on them.
            if (d > 0)
            {
                return false; // for POI visibility, the unit normal vector has to be pointing up, or perpendicular
            }

            return true;
        }

        /// <summary>   Check for indexed elements occlusion.   </summary>
        /// <param name="targetPos">    Target POI position.    </param>
        /// <param name="bld">  Building mesh to check.    </param>
        /// <returns>   true if the POI is occluded, false otherwise.</returns>
        private bool CheckForIndexedElementsOcclusion(Vector3 targetPos, Building bld)
        {
            int BUILDING_COUNT_TO_OCCLUDE = 1;
            int c = 0;
            // Indices are read in groups of three, one triangle per group; a count that is not a
            // multiple of three would read past the last full triangle.
            for (uint j = 0; j < bld.getIndexCount; j += 3)
            {
                // Create the triangle out of these 3 points.
                uint vi0 = bld.getVertexIndexAttribute(j);
                uint vi1 = bld.getVertexIndexAttribute(j + 1);
                uint vi2 = bld.getVertexIndexAttribute(j + 2);
                Vector3 v0 = bld.V(vi0);
                Vector3 v1 = bld.V(vi1);
                Vector3 v2 = bld.V(vi2);

                // v0, v1 and v2 are in building's local coordinate frame.
                // camPosition is in world coordinates.  Use the translated local coordinates.
                if (!IsBuildingFacadeTriangleVisibleFromViewer(cameraPosition, v0, v1, v2))
                {
                    // If the poi can see the triangle, then use it in the line-facet occlusion test.
                    if (CheckPoi3dPlaneOcclusion(cameraPosition, targetPos, v0, v1, v2))
                    {
                        c++;
                    }

                    // Stops at the first hit because the threshold is one triangle.
                    if (c >= BUILDING_COUNT_TO_OCCLUDE)
                    {
                        break;
                    }
                }
            }

            return (c >= BUILDING_COUNT_TO_OCCLUDE);
        }

        /// <summary>   
        ///     Check if a POI is occluded by a set of buildings. 
        ///     Note: currently, the function always returns 1 -or- 0 (occluded or not occluded) 
        ///     instead of the precise percentage of occlusion
        /// </summary>
        /// <param name="poiItem">  The point of interest. </param>
        /// <param name="llb">  The left Bottom.    </param>
        /// <param name="occlusionFilterBuildingsDistance"> The occlusion filter buildings distance. </param>
        /// <param name="bldCountToOcclude">    Number of bld count to occludes.    </param>
        /// <returns>   Occlusion percentage with respect to camera.    This will always return 1.0 (occluded) or 0.0 (not occluded)
        /// </returns>
        private float CheckPoiAgainstBuildingsIsOccluded(TelmeVik.Model.POIItem poiItem, Collection<TileCollectionOfBuildings> llb, float occlusionFilterBuildingsDistance, int bldCountToOcclude)
        {
            Vector3 poi_3d = GetWorldPosition(poiItem.GeoLocation.Latitude, poiItem.GeoLocation.Longitude);
            // The second argument passed down to LineFacet is this end point, not a direction, so
            // the segment runs from the camera to the POI.
            Vector3 cameraPoiDir = poi_3d - cameraPosition;
            int c = 0;
            float fRet = 0.0f;
            
            foreach(TileCollectionOfBuildings tcb in llb) 
            {
                if (tcb == null)
                {
                    continue;
                }

                // Skips a tile only when the camera-to-POI ray misses its box and the segment is
                // not inside it either.
                if (!(tcb.BoundingBox.Intersect(ref cameraPosition, ref cameraPoiDir)
                    || tcb.BoundingBox.ContainsSegment(ref cameraPosition, ref poi_3d)))
                {
                    continue;
                }

                foreach (Building bld in tcb)
                {
                    // Measures a building's distance from its first vertex only, not from its
                    // center.
                    Vector3 cameraToBuilding = bld.V(0) - cameraPosition;
                    if (cameraToBuilding.Length() > occlusionFilterBuildingsDistance)
                    {
                        continue;
                    }

                    if (!bld.IntersectBoundingBox(ref cameraPosition, ref cameraPoiDir))
                    {
                        continue;
                    }

                    if (CheckForIndexedElementsOcclusion(poi_3d, bld))
                    {
                        c++;
                        // A POI counts as occluded once bldCountToOcclude separate buildings block
                        // it.
                        if (c >= bldCountToOcclude)
                        {
                            fRet = 1.0f;   /// this interface change is just hack. Don't read anything out of  
                            return fRet;   /// this return value of percentage of occlusion.
                        }
                    }
                }
            }

            return fRet;
        }

        /// <summary>   Log a status.   </summary>
        /// <param name="status">   The status.  </param>
        /// <param name="success">  true to success.    </param>
        private void LogStatus(String status, bool success)
        {
            BuildingDataManager.DefaultInstance.LogStatus(status, success);
        }

        /// <summary>   Log a status.   </summary>
        /// <param name="status">   The status.  </param>
        private void LogStatus(String status)
        {
            BuildingDataManager.DefaultInstance.LogStatus(status, true);
        }

        /// <summary>   Applies the filter to a collection of POIs.   </summary>
        /// <param name="ARItems">  The AR items.   </param>
        public void ApplyFilter(Collection<ARItem> ARItems)
        {
            Boolean isOccluded = false;
            if ((ARItems == null) || (ARItems.Count == 0))
            {
                LogStatus("filter has not received any POI items!", false);
                return;
            }

            // check for null
            // Current AR-camera location in Geo Coordinates.
            
            GeoCoordinate currentLocation = AREngine.DefaultInstance.Location;
            lock (lockFilter)
            {
                if (currentLocation == null
                    || currentLocation.IsUnknown
                    || currentLocation.Latitude == 0
                    || currentLocation.Longitude == 0)
                {
                    LogStatus("filter has received an invalid location!", false);
                    return;
                }

                // The camera's world position is rebuilt from the current location on every call,
                // so moving the shared origin between calls moves the camera frame with it.
                cameraPosition = GetWorldPosition(currentLocation);

                // there is a difference in height between emulated/real camera (~y=12m), 
                // so forget about y for now
                cameraPosition.Y = 1.6f;

                // We need to lock TLocationTiles object here. That object is being used by 
                // the building receiver thread and the reader thread as well. Building receiver
                // thread is writing into this map and again we are reading from it here, so we 
                // ensure that there is no thread collision.
                los = GetWorldPosition(currentLocation);
                // The building tiles are read while this lock is held, since another thread writes
                // to them.
                lock (TileBasedMeshBuildingSystem.TileLock)
                {
                    Collection<TileCollectionOfBuildings> llb = BuildingDataManager.DefaultInstance.getBuildingSet(currentLocation);

                    if ((llb == null) || (llb.Count == 0))
                    {
                        LogStatus("filter has not received any building meshes", false);
                        return;
                    }

                    try
                    {
                        //get all buildings
                        int counter = 0;
                        float occlusionFilterBuildingsDistance = ARSettings.DefaultInstance.OcclusionDistanceFilter;
                        int bldCountToOcclude = ARSettings.DefaultInstance.OcclusionBuildingCountToOcclude;
                        LogStatus(String.Format("occl filter at {0}", currentLocation));
                        // A disabled setting gives a filter of zero, and that turns the distance
                        // check below off.
                        float distFilter = occlusionFilterBuildingsDistance * (ARSettings.DefaultInstance.OcclusionEnablePoiDistanceFiltering ? 1 : 0);
                        foreach (POIItem poiItem in ARItems)
                        {
                            // if poi is too far away, or its occlusion ratio is above the cutoff value, then deem it occluded
                            if (distFilter > 0 && 
                                poiItem.GeoLocation.GetDistanceTo(currentLocation) > distFilter)
                            {
                                isOccluded = true;
                            }
                            else
                            {
                                isOccluded = (CheckPoiAgainstBuildingsIsOccluded(poiItem, llb, occlusionFilterBuildingsDistance, bldCountToOcclude) != 0.0f);
                            }

                            if (isOccluded)
                            {
                                // Only ever sets the flag to true; a POI that was occluded earlier
                                // stays occluded here unless the exception path resets it.
                                poiItem.IsOccluded = true;
                                counter = counter + 1;
                            }
                        }

                        // A log note only; it does not change any result.
                        if (counter == ARItems.Count)
                        {
                            LogStatus(String.Format("occlusion filter has occluded all POIs at loc {0}", currentLocation));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        LogStatus(String.Format("filter exception while accessing POIs and meshes at loc={0}", currentLocation), false);
                        foreach (POIItem poiItem in ARItems)
                        {
                            // If an exception occurs, every POI is made visible again, including
                            // any that were marked occluded before it.
                            poiItem.IsOccluded = false; /// failure to calculate occlusion. Upon exception, assume those POIs are not occluded
                        }

                        return;
                    }
                }
            }
        }
    }
}
