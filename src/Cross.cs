/*
 * Stores JSON-serialized objects in two Akavache blob caches, Secure and LocalMachine. Inserts,
 * invalidation, flushing and vacuuming pass straight through, while reads turn a missing key into
 * a caller-supplied default. The secure store can move a value from an old key to a new one on
 * read, and the local store fetches URLs through its cache unless a fake-disconnect flag is set.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using EvsaLio.Interfaces;

namespace EvsaLio
{
    public class CrossStorageSecure : ICrossStorageSecure
    {
        public async Task Flush() => await Akavache.BlobCache.Secure.Flush();
        /// <summary>
        /// The default factory runs only when the key is missing; any other exception still reaches
        /// the caller.
        /// </summary>
        public async Task<T> GetObject<T>(string key, Func<T> defaultValue)
        {
            try
            {
                return await Akavache.JsonSerializationMixin.GetObject<T>(Akavache.BlobCache.Secure, key);
            }
            catch (KeyNotFoundException)
            {
                return defaultValue();
            }
        }
        /// <summary>
        /// A miss on the new key reads the old key (or the default), removes the old entry, then
        /// stores the value under the new key, so later calls succeed on the first lookup.
        /// </summary>
        public async Task<T> GetObjectAndMigrate<T>(string key, string oldKey, string migratedAppVersion, Func<T> defaultValue)
        {
            T obj;
            try
            {
                return await Akavache.JsonSerializationMixin.GetObject<T>(Akavache.BlobCache.Secure, key);
            }
            catch (KeyNotFoundException)
            {
                obj = await GetObject<T>(oldKey, defaultValue);
                await InvalidateObject<T>(oldKey);
                // A default, produced because the old key was also missing, is stored too.
                await InsertObject<T>(key, obj);
            }
            return obj;
        }
        public async Task InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null) => await
            Akavache.JsonSerializationMixin.InsertObject<T>(Akavache.BlobCache.Secure, key, value, absoluteExpiration);
        public async Task InvalidateObject<T>(string key) => await Akavache.JsonSerializationMixin.InvalidateObject<T>(Akavache.BlobCache.Secure, key);
        public async Task Vacuum() => await Akavache.BlobCache.Secure.Vacuum();
    }
    public class CrossStorageLocalMachine : ICrossStorageLocalMachine
    {
        public async Task<T> GetObject<T>(string key, Func<T> defaultValue)
        {
            try
            {
                return await Akavache.JsonSerializationMixin.GetObject<T>(Akavache.BlobCache.LocalMachine, key);
            }
            catch (KeyNotFoundException)
            {
                return defaultValue();
            }
        }
        public async Task<byte[]> DownloadUrl(string url, bool alwaysFetch = false, DateTimeOffset? absoluteExpiration = null)
        {
            // Throws before the cache is consulted, so even a cached URL counts as unavailable
            // while the flag is set.
            if (Api.IsFakeDisconnected) throw new System.Net.WebException();
            // The null argument leaves request headers unset.
            return await Akavache.HttpMixinExtensions.DownloadUrl(Akavache.BlobCache.LocalMachine, url, null, alwaysFetch, absoluteExpiration);
        }
        public async Task InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null) => await
           Akavache.JsonSerializationMixin.InsertObject<T>(Akavache.BlobCache.LocalMachine, key, value, absoluteExpiration);
        public async Task InvalidateObject<T>(string key) => await Akavache.JsonSerializationMixin.InvalidateObject<T>(Akavache.BlobCache.LocalMachine, key);
        public async Task Flush() => await Akavache.BlobCache.LocalMachine.Flush();
        public async Task Vacuum() => await Akavache.BlobCache.LocalMachine.Vacuum();
    }
}
