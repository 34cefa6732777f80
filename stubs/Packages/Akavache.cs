// Stand-in for the Akavache package (not served here): two key/value stores, each kept as a JSON file
// under BlobCache.DataFolder, with the members the app calls. Methods return IObservable as Akavache's do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Akavache
{
    public interface IBlobCache
    {
        IObservable<Unit> Flush();
        IObservable<Unit> Vacuum();
    }

    public static class BlobCache
    {
        public static string DataFolder = Path.Combine(Path.GetTempPath(), "evsalio-data");

        static FileBlobCache _secure;
        static FileBlobCache _localMachine;

        public static IBlobCache Secure => _secure ?? (_secure = new FileBlobCache("secure"));
        public static IBlobCache LocalMachine => _localMachine ?? (_localMachine = new FileBlobCache("localmachine"));

        public static void EnsureInitialized()
        {
            Directory.CreateDirectory(DataFolder);
        }

        public static IObservable<Unit> Shutdown()
        {
            return Observable.FromAsync(async () =>
            {
                if (_secure != null) await _secure.Flush();
                if (_localMachine != null) await _localMachine.Flush();
            });
        }
    }

    class FileBlobCache : IBlobCache
    {
        class Entry
        {
            public string Json;
            public DateTimeOffset? Expires;
        }

        readonly string _path;
        readonly object _lock = new object();
        readonly Dictionary<string, Entry> _entries;

        public FileBlobCache(string name)
        {
            _path = Path.Combine(BlobCache.DataFolder, name + ".json");
            _entries = File.Exists(_path)
                ? JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(_path))
                : new Dictionary<string, Entry>();
        }

        public bool TryGet(string key, out string json)
        {
            lock (_lock)
            {
                json = null;
                if (!_entries.TryGetValue(key, out var entry) || entry.Expires < DateTimeOffset.Now)
                    return false;
                json = entry.Json;
                return true;
            }
        }

        public void Set(string key, string json, DateTimeOffset? expires)
        {
            lock (_lock)
                _entries[key] = new Entry { Json = json, Expires = expires };
        }

        public void Remove(string key)
        {
            lock (_lock)
                _entries.Remove(key);
        }

        public IObservable<Unit> Flush()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(BlobCache.DataFolder);
                File.WriteAllText(_path, JsonConvert.SerializeObject(_entries));
            }
            return Observable.Return(Unit.Default);
        }

        public IObservable<Unit> Vacuum()
        {
            lock (_lock)
            {
                foreach (var key in new List<string>(_entries.Keys))
                    if (_entries[key].Expires < DateTimeOffset.Now)
                        _entries.Remove(key);
            }
            return Observable.Return(Unit.Default);
        }
    }

    public static class JsonSerializationMixin
    {
        public static IObservable<T> GetObject<T>(this IBlobCache cache, string key)
        {
            if (!((FileBlobCache)cache).TryGet(key, out var json))
                return Observable.Throw<T>(new KeyNotFoundException(key));
            return Observable.Return(JsonConvert.DeserializeObject<T>(json));
        }

        public static IObservable<Unit> InsertObject<T>(this IBlobCache cache, string key, T value, DateTimeOffset? absoluteExpiration = null)
        {
            ((FileBlobCache)cache).Set(key, JsonConvert.SerializeObject(value), absoluteExpiration);
            return Observable.Return(Unit.Default);
        }

        public static IObservable<Unit> InvalidateObject<T>(this IBlobCache cache, string key)
        {
            ((FileBlobCache)cache).Remove(key);
            return Observable.Return(Unit.Default);
        }
    }

    public static class HttpMixinExtensions
    {
        static readonly HttpClient _client = new HttpClient();

        public static IObservable<byte[]> DownloadUrl(this IBlobCache cache, string url, IDictionary<string, string> headers = null, bool fetchAlways = false, DateTimeOffset? absoluteExpiration = null)
        {
            return Observable.FromAsync(async () =>
            {
                var store = (FileBlobCache)cache;
                if (!fetchAlways && store.TryGet(url, out var kept))
                    return JsonConvert.DeserializeObject<byte[]>(kept);

                var bytes = await _client.GetByteArrayAsync(url);
                store.Set(url, JsonConvert.SerializeObject(bytes), absoluteExpiration);
                return bytes;
            });
        }
    }
}
