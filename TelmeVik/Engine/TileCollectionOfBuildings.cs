using System;
using System.Collections.Generic;

namespace TelmeVik.Engine
{
    /// <summary>
    /// Represents a collection of buildings bundled in one tile
    /// </summary>
    class TileCollectionOfBuildings : List<Building>
    {
        /// <summary>
        /// State of processing as needed by the construction of hidden lines
        /// </summary>
        private States processingState;

        /// <summary>
        /// consumed mem of all buildings in tile each time add building is called
        /// </summary>
        private UInt32 consumedMeshMemory;

        /// <summary>
        /// Constructor
        /// </summary>
        public TileCollectionOfBuildings()
        {
            // Starts EMPTY with no memory counted; the BoundingBox stays null until the first
            // building is added.
            ConsumedMeshMemory = 0;
            ProcessingState = States.EMPTY;
        }

        public States ProcessingState
        {
            get
            {
                return processingState;
            }
            set
            {
                processingState = value;
            }
        }

        public UInt32 ConsumedMeshMemory
        {
            get { return consumedMeshMemory; }
            set { consumedMeshMemory = value; }
        }

        /// <summary>
        /// bounding box enclosing all buildings of the tile
        /// </summary>
        public AABoundingBox BoundingBox { get; set; }

        /// <summary>
        /// Enumeration stating possible processing states of a collection of buildings by hidden line representation unit.
        /// </summary>
        public enum States { EMPTY = 0, NOT_READY_FOR_OCCLUSION_FILTER = 1, READY_FOR_OCCLUSION_FILTER = 2 }
    }
}
