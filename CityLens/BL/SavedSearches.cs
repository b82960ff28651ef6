namespace Nokia.CityLens.BL
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Text.Json;

    /// <summary>
    /// The searches the user made that found places, each with the icon of its first place, kept
    /// in the isolated store across launches; the latest last.
    /// </summary>
    public static class SavedSearches
    {
        const string fileName = "savedsearches.json";

        /// <summary>
        /// Gets the saved searches, read from the store: text and icon path.
        /// </summary>
        public static List<KeyValuePair<string, string>> SearchList
        {
            get
            {
                using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!storage.FileExists(fileName))
                    {
                        return new List<KeyValuePair<string, string>>();
                    }

                    using (Stream stream = storage.OpenFile(fileName, FileMode.Open))
                    {
                        return JsonSerializer.Deserialize<List<KeyValuePair<string, string>>>(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the search as the latest one, replacing an earlier one of the same text.
        /// </summary>
        public static void SaveSearch(string text, string iconPath)
        {
            List<KeyValuePair<string, string>> list = SearchList;
            list.RemoveAll(s => s.Key == text);
            list.Add(new KeyValuePair<string, string>(text, iconPath));
            Save(list);
        }

        /// <summary>
        /// Deletes the search of that text.
        /// </summary>
        public static void DeleteSearch(string text)
        {
            List<KeyValuePair<string, string>> list = SearchList;
            list.RemoveAll(s => s.Key == text);
            Save(list);
        }

        private static void Save(List<KeyValuePair<string, string>> list)
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream stream = storage.CreateFile(fileName))
            {
                JsonSerializer.Serialize(stream, list);
            }
        }
    }
}
