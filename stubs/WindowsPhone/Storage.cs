// Stand-in for the phone's IsolatedStorageSettings (System.IO.IsolatedStorage): typed key/value
// settings kept in a file of the application's isolated store (IsolatedStorageFile is .NET's own).
namespace System.IO.IsolatedStorage
{
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>The application's settings, loaded from its isolated store and written back by Save.</summary>
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (Options)
                {
                    return applicationSettings ?? (applicationSettings = Load());
                }
            }
        }

        public object this[string key]
        {
            get { return this.values[key]; }
            set { this.values[key] = value; }
        }

        public bool Contains(string key)
        {
            return this.values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            this.values.Add(key, value);
        }

        /// <summary>Writes every value with its type name to the store's settings file.</summary>
        public void Save()
        {
            Dictionary<string, string[]> saved = new Dictionary<string, string[]>();
            foreach (KeyValuePair<string, object> pair in this.values)
            {
                saved[pair.Key] = pair.Value == null ? null : new[] { pair.Value.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(pair.Value, pair.Value.GetType(), Options) };
            }

            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream stream = store.CreateFile(FileName))
            {
                JsonSerializer.Serialize(stream, saved);
            }
        }

        /// <summary>
        /// Host entry point: empties the application's isolated store (files and settings), so a
        /// run or a test starts from an empty phone store.
        /// </summary>
        public static void ClearStore()
        {
            lock (Options)
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    store.Remove();
                }

                // Emptied in place: callers that keep the settings object see the empty store.
                ApplicationSettings.values.Clear();
            }
        }

        private static IsolatedStorageSettings Load()
        {
            IsolatedStorageSettings settings = new IsolatedStorageSettings();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(FileName))
                {
                    using (Stream stream = store.OpenFile(FileName, FileMode.Open))
                    {
                        foreach (KeyValuePair<string, string[]> pair in JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream))
                        {
                            settings.values[pair.Key] = pair.Value == null ? null : JsonSerializer.Deserialize(pair.Value[1], Type.GetType(pair.Value[0]), Options);
                        }
                    }
                }
            }

            return settings;
        }
    }
}
