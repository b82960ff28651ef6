// Stands in for the ScbeSharp favourites sync client (ScbeSharp, ScbeSharp.DataModel). A small
// working replacement: the objects are kept in the phone's isolated storage with real local ids;
// Synchronize answers what was registered or deleted since the last synchronization. No server.
namespace ScbeSharp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Net;
    using System.Text.Json;
    using ScbeSharp.DataModel;

    /// <summary>The sync service's environments.</summary>
    public enum ScbeEnvironment
    {
        Beta
    }

    /// <summary>Where an operation works.</summary>
    public enum OperationScope
    {
        Local
    }

    /// <summary>How an operation ended.</summary>
    public enum ScbeResponseStatus
    {
        Success,
        Authentication,
        NotFound
    }

    /// <summary>A service whose user data the account library can reset and synchronize.</summary>
    public interface IScbeService
    {
    }

    /// <summary>The outcome of an operation.</summary>
    public class ScbeResponseBase
    {
        public ScbeResponseStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public HttpStatusCode HttpStatusCode { get; set; }
        public string ServerErrorCode { get; set; }
        public string ServerErrorMessage { get; set; }
        public Exception ErrorException { get; set; }
    }

    /// <summary>The outcome of an operation with its data.</summary>
    public class ScbeResponse<T> : ScbeResponseBase
    {
        public T Data { get; set; }
    }

    /// <summary>The outcome of a synchronization: objects new and deleted since the last one.</summary>
    public class ScbeSynchronizeResponse<T> : ScbeResponseBase
    {
        public List<T> New { get; set; } = new List<T>();
        public List<T> Deleted { get; set; } = new List<T>();
    }

    /// <summary>
    /// The client. Each object type is kept in the file "scbe_Type.json": the objects with the
    /// change number of their last change and a deleted flag, the last change number, and the
    /// change number of the last synchronization.
    /// </summary>
    public class ScbeClient
    {
        private readonly Dictionary<Type, object> stores = new Dictionary<Type, object>();

        public ScbeClient(ScbeEnvironment environment)
        {
        }

        public string UserId { get; set; }
        public string BearerToken { get; set; }
        public string UserCountry { get; set; }
        public bool IsSynchronizing { get; private set; }

        /// <summary>Sets the change number of the last synchronization (0: everything is new).</summary>
        public void UpdateLastSyncTimeLocal<T>(long time) where T : ScbeObject
        {
            Store<T> store = this.StoreOf<T>();
            store.LastSync = time;
            this.Save(store);
        }

        /// <summary>Answers every kept object that is not deleted.</summary>
        public void RetrieveAll<T>(Action<ScbeResponse<List<T>>> callback, OperationScope scope) where T : ScbeObject
        {
            Store<T> store = this.StoreOf<T>();
            callback(new ScbeResponse<List<T>> { Data = store.Entries.Where(e => !e.Deleted).Select(e => e.Object).ToList() });
        }

        /// <summary>Answers the objects registered and deleted since the last synchronization.</summary>
        public void Synchronize<T>(Action<ScbeSynchronizeResponse<T>> callback) where T : ScbeObject
        {
            Store<T> store = this.StoreOf<T>();
            this.IsSynchronizing = true;
            var changed = store.Entries.Where(e => e.Change > store.LastSync).ToList();
            store.LastSync = store.LastChange;
            this.Save(store);
            try
            {
                callback(new ScbeSynchronizeResponse<T>
                {
                    New = changed.Where(e => !e.Deleted).Select(e => e.Object).ToList(),
                    Deleted = changed.Where(e => e.Deleted).Select(e => e.Object).ToList()
                });
            }
            finally
            {
                this.IsSynchronizing = false;
            }
        }

        /// <summary>Keeps the object under a new local id and answers it.</summary>
        public void Register<T>(T obj, Action<ScbeResponse<T>> callback, OperationScope scope) where T : ScbeObject
        {
            Store<T> store = this.StoreOf<T>();
            obj.localId = store.Entries.Count == 0 ? 1 : store.Entries.Max(e => e.Object.localId) + 1;
            store.Entries.Add(new Entry<T> { Object = obj, Change = ++store.LastChange });
            this.Save(store);
            callback(new ScbeResponse<T> { Data = obj });
        }

        /// <summary>The kept object with the local id, or null.</summary>
        public T LocalScbeObject<T>(int localId) where T : ScbeObject
        {
            return this.StoreOf<T>().Entries.Where(e => !e.Deleted && e.Object.localId == localId).Select(e => e.Object).FirstOrDefault();
        }

        /// <summary>Marks the object deleted; NotFound when it is not kept.</summary>
        public void Delete<T>(T obj, Action<ScbeResponse<T>> callback, OperationScope scope) where T : ScbeObject
        {
            Store<T> store = this.StoreOf<T>();
            Entry<T> entry = obj == null ? null : store.Entries.FirstOrDefault(e => !e.Deleted && e.Object.localId == obj.localId);
            if (entry != null)
            {
                entry.Deleted = true;
                entry.Change = ++store.LastChange;
                this.Save(store);
            }

            callback(new ScbeResponse<T> { Data = obj, Status = entry == null ? ScbeResponseStatus.NotFound : ScbeResponseStatus.Success });
        }

        /// <summary>Removes every kept object of the type.</summary>
        public void DeleteUserData<T>(Action<ScbeResponseBase> callback, OperationScope scope) where T : ScbeObject
        {
            Store<T> store = this.StoreOf<T>();
            store.Entries.Clear();
            this.Save(store);
            callback(new ScbeResponseBase());
        }

        private Store<T> StoreOf<T>() where T : ScbeObject
        {
            object store;
            if (!this.stores.TryGetValue(typeof(T), out store))
            {
                using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string name = "scbe_" + typeof(T).Name + ".json";
                    if (storage.FileExists(name))
                    {
                        using (Stream stream = storage.OpenFile(name, FileMode.Open))
                        {
                            store = JsonSerializer.Deserialize<Store<T>>(stream);
                        }
                    }
                    else
                    {
                        store = new Store<T>();
                    }
                }

                this.stores[typeof(T)] = store;
            }

            return (Store<T>)store;
        }

        private void Save<T>(Store<T> store) where T : ScbeObject
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream stream = storage.OpenFile("scbe_" + typeof(T).Name + ".json", FileMode.Create))
            {
                JsonSerializer.Serialize(stream, store);
            }
        }

        private class Entry<T>
        {
            public T Object { get; set; }
            public long Change { get; set; }
            public bool Deleted { get; set; }
        }

        private class Store<T>
        {
            public List<Entry<T>> Entries { get; set; } = new List<Entry<T>>();
            public long LastChange { get; set; }
            public long LastSync { get; set; }
        }
    }
}

namespace ScbeSharp.DataModel
{
    using System.Collections.Generic;

    /// <summary>An object kept by the sync service.</summary>
    public class ScbeObject
    {
        public int localId { get; set; }
    }

    /// <summary>A favourite place.</summary>
    public class FavoritePlace : ScbeObject
    {
        public string placesId { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string attribution { get; set; }
        public List<Category> categories { get; set; }
        public Location location { get; set; }
    }

    /// <summary>A collection of favourites.</summary>
    public class Collection : ScbeObject
    {
    }

    /// <summary>A place's category.</summary>
    public class Category
    {
        public string categoryId { get; set; }
    }

    /// <summary>A place's location.</summary>
    public class Location
    {
        public string locationId { get; set; }
        public string text { get; set; }
        public GeoCoordinate position { get; set; }
        public BoundingBox boundingBox { get; set; }
        public Address address { get; set; }
    }

    /// <summary>A position.</summary>
    public class GeoCoordinate
    {
        public double latitude { get; set; }
        public double longitude { get; set; }
        public double altitude { get; set; }
        public string shift { get; set; }
    }

    /// <summary>A location's bounds.</summary>
    public class BoundingBox
    {
    }

    /// <summary>An address.</summary>
    public class Address
    {
        public string text { get; set; }
    }
}
