namespace Nokia.CityLens.BL
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Device.Location;
    using System.Linq;

    /// <summary>
    /// Process-wide session state, reached only through Instance. LoadState and SaveState persist
    /// the location and the per-category counts, but not Category, PendingCategory, LastSearch or
    /// CumulativeMovement.
    /// </summary>
    public class AppState
    {
        const string stateFileName = "state.dat";

        /// <summary>
        /// Gets or sets current category for which content is displayed
        /// </summary>
        public Categories Category { get; set; }

        /// <summary>
        /// Gets or sets pending category that containes new content.
        /// pending category is added to the nearby list once the 
        /// message box gets confirmation to display the content.
        /// The previous content is overwritten by the new content
        /// </summary>
        public Categories PendingCategory { get; set; }

        /// <summary>
        /// Gets or sets current location for wich content is displayed 
        /// </summary>
        public GeoCoordinate Location { get; set; }

        /// <summary>
        /// Gets or sets the distance moved from the last updated location
        /// </summary>
        public double CumulativeMovement { get; set; }

        /// <summary>
        /// Gets or sets the last search string when user has searched for some places
        /// </summary>
        public string LastSearch { get; set; }

        /// <summary>
        /// Gets the list of categories and the position on the navigation bar.
        /// These are the categories the user has selected the most
        /// </summary>
        public Dictionary<Categories, int> CategoryHistory { get { return this.categoryHistory; } }

        private Dictionary<Categories, int> categoryHistory;

        private static AppState instance;
        public static AppState Instance
        {
            get
            {
                // Created on first access, so every static helper below works on the same object.
                if (instance == null)
                {
                    instance = new AppState();
                }

                return instance;
            }
        }

        private AppState()
        {
            this.Category = this.PendingCategory = Categories.None;
            this.LastSearch = string.Empty;
            this.Location = GeoCoordinate.Unknown;
            // Initial capacity of 8; more categories still fit, since the dictionary grows.
            this.categoryHistory = new Dictionary<Categories, int>(8);
            this.CumulativeMovement = 0.0;
        }

        /// <summary>
        /// Clears all the saved state information.
        /// </summary>
        public void clearState()
        {
            // LastSearch and the category counts survive a clear, so selection history outlives a
            // reset.
            this.Location = GeoCoordinate.Unknown;
            this.Category = this.PendingCategory = Categories.None;
            this.CumulativeMovement = 0.0;
        }

        /// <summary>
        /// On app startup, determines whether the state information is available
        /// which can be directly used to display content to the user
        /// </summary>
        /// <returns>True if state information is available</returns>
        public bool HasCurrentState()
        {
            return this.Location != GeoCoordinate.Unknown && this.Category != Categories.None;
        }

        /// <summary>
        /// Read the state and category usage count information from a file.
        /// </summary>
        public void LoadState() 
        {
            Dictionary<int, int> stateInfo = new Dictionary<int, int>();
            try
            {
                using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (storage.FileExists(AppState.stateFileName))
                    {
                        // File layout: latitude and longitude as doubles, an Int32 pair count,
                        // then (category, count) Int32 pairs. With two categories that is 8 + 8 +
                        // 4 + 2 * 8 = 36 bytes.
                        using (var stateFileStream = new IsolatedStorageFileStream(AppState.stateFileName, System.IO.FileMode.Open, storage))
                        {
                            using (var reader = new BinaryReader(stateFileStream))
                            {
                                double lat = reader.ReadDouble();
                                double lon = reader.ReadDouble();
                                // Location is set before the counts are read, so it stays even if
                                // reading the pairs fails.
                                this.Location = new GeoCoordinate(lat, lon);

                                int collectionCount = reader.ReadInt32();
                                for (int i = 0; i < collectionCount; i++)
                                {
                                    int key = reader.ReadInt32();
                                    int val = reader.ReadInt32();
                                    stateInfo.Add(key, val);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (0 < stateInfo.Count)
            {
                // Sorted by count, highest first, matching the most-picked order described on
                // CategoryHistory.
                var orderedStateInfo = stateInfo.OrderByDescending(entry => entry.Value)
                                            .ToDictionary(pair => pair.Key, pair => pair.Value);
                foreach (var pair in orderedStateInfo)
                {
                    this.categoryHistory.Add((Categories)pair.Key, pair.Value);
                }
            }
            else
            {
                this.categoryHistory = Utility.DefaultCategories;
            }
        }

        /// <summary>
        /// Save the state information in a file.
        /// </summary>
        public void SaveState()
        {
            try
            {
                using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Create truncates any earlier file. The write order must match the read order
                    // in LoadState exactly.
                    using (var stateFileStream = new IsolatedStorageFileStream(AppState.stateFileName, System.IO.FileMode.Create, storage))
                    {
                        using (var writer = new BinaryWriter(stateFileStream))
                        {
                            writer.Write(this.Location.Latitude);
                            writer.Write(this.Location.Longitude);
                            writer.Write(this.categoryHistory.Count);
                            foreach (var pair in this.categoryHistory)
                            {
                                writer.Write((int)pair.Key);
                                writer.Write(pair.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public enum DownloadCompletion
        {
            DownloadFailure,
            DownloadSuccess
        }

        /// <summary>
        /// Sets the pending category when a download is initiated.
        /// Pending category is assigned only for valid download was initiated
        /// </summary>
        public static void DownloadInitiated(Categories category, string searchFilter = "")
        {
            // A newer request replaces any pending category that has not yet concluded.
            Instance.PendingCategory = category;

            // LastSearch changes only for a search with a non-empty filter; otherwise the previous
            // text is kept.
            if (category == Categories.Search && !string.IsNullOrEmpty(searchFilter)) 
                Instance.LastSearch = searchFilter;
        }

        /// <summary>
        /// Resets the pending category for successful or failed downloads
        /// </summary>
        public static void DownloadConcluded(DownloadCompletion result = DownloadCompletion.DownloadSuccess)
        {
            // A failed download, or one with nothing pending, leaves both Category and
            // PendingCategory untouched.
            if ((AppState.DownloadCompletion.DownloadSuccess == result) && (Categories.None != Instance.PendingCategory))
            {
                Instance.Category = Instance.PendingCategory;
                Instance.PendingCategory = Categories.None;
            }

        }

        /// <summary>
        /// Gets the number of times a category was selected
        /// </summary>
        public int SelectionCount(Categories category)
        {
            // -1 separates a category that is not tracked from one tracked with a count of zero.
            if (this.categoryHistory.ContainsKey(category))
                return this.categoryHistory[category];
            else
                return -1;
        }

        /// <summary>
        /// Update the selection count of a category
        /// </summary>
        public void SetSelectionCount(Categories category, int newCount)
        {
            // Untracked categories are ignored, not added, so this never grows the history.
            if (this.categoryHistory.ContainsKey(category))
                this.categoryHistory[category] = newCount;
        }
    }
}
