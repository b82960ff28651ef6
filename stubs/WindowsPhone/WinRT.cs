// Stand-in for the phone's Windows Runtime calls (Windows.*): the application's local folder (the
// same store as isolated storage), files handed over by another application (a file the phone
// program opens with the app), the launcher (launched URIs are kept in Launcher.Launched for the
// phone program to print) and the battery (full, 24 hours left).
namespace Windows.Storage
{
    using global::System.IO.IsolatedStorage;
    using global::System.Threading.Tasks;

    /// <summary>What to do when a file of that name exists.</summary>
    public enum NameCollisionOption
    {
        ReplaceExisting
    }

    /// <summary>A file.</summary>
    public interface IStorageFile
    {
        string Name { get; }
    }

    /// <summary>A folder.</summary>
    public interface IStorageFolder
    {
    }

    /// <summary>A file of the local folder.</summary>
    public class StorageFile : IStorageFile
    {
        public StorageFile(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>The local folder: the root of the application's isolated storage.</summary>
    public class StorageFolder : IStorageFolder
    {
        /// <summary>The file; FileNotFoundException when there is none.</summary>
        public Task<StorageFile> GetFileAsync(string name)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(name))
                {
                    return Task.FromException<StorageFile>(new global::System.IO.FileNotFoundException(name));
                }
            }

            return Task.FromResult(new StorageFile(name));
        }
    }

    /// <summary>The application's data folders.</summary>
    public class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();

        public static ApplicationData Current
        {
            get { return current; }
        }

        public StorageFolder LocalFolder { get; } = new StorageFolder();
    }
}

namespace System.IO
{
    using global::System.IO.IsolatedStorage;
    using global::System.Threading.Tasks;
    using global::Windows.Storage;

    /// <summary>Streams over runtime files.</summary>
    public static class WindowsRuntimeStorageExtensions
    {
        /// <summary>Opens a local-folder file for reading.</summary>
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile file)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return Task.FromResult<Stream>(store.OpenFile(file.Name, FileMode.Open, FileAccess.Read));
            }
        }
    }
}

namespace Windows.Phone.Storage.SharedAccess
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.IO.IsolatedStorage;
    using global::System.Threading.Tasks;
    using global::Windows.Storage;

    /// <summary>Files that another application hands over, each under a token.</summary>
    public static class SharedStorageAccessManager
    {
        private static readonly Dictionary<string, string> files = new Dictionary<string, string>();

        /// <summary>Host: hands the file at the path over to the application; answers its token.</summary>
        public static string AddFile(string path)
        {
            string token = Guid.NewGuid().ToString();
            files[token] = path;
            return token;
        }

        /// <summary>Copies the handed-over file into the local folder under the name.</summary>
        public static Task<IStorageFile> CopySharedFileAsync(IStorageFolder folder, string name, NameCollisionOption option, string token)
        {
            string path;
            if (token == null || !files.TryGetValue(token, out path))
            {
                return Task.FromException<IStorageFile>(new FileNotFoundException(token));
            }

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream target = store.OpenFile(name, FileMode.Create))
            using (Stream source = File.OpenRead(path))
            {
                source.CopyTo(target);
            }

            return Task.FromResult<IStorageFile>(new StorageFile(name));
        }
    }
}

namespace Windows.System
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Threading.Tasks;

    /// <summary>Opens URIs with the application that handles them.</summary>
    public static class Launcher
    {
        /// <summary>The URIs launched so far.</summary>
        public static readonly List<Uri> Launched = new List<Uri>();

        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            lock (Launched)
            {
                Launched.Add(uri);
            }

            return Task.FromResult(true);
        }
    }
}

namespace Windows.Phone.Devices.Power
{
    using global::System;

    /// <summary>The phone's battery.</summary>
    public class Battery
    {
        private static readonly Battery battery = new Battery();

        public static Battery GetDefault()
        {
            return battery;
        }

        public int RemainingChargePercent
        {
            get { return 100; }
        }

        public TimeSpan RemainingDischargeTime
        {
            get { return TimeSpan.FromHours(24); }
        }
    }
}
