/*
 * Declares the storage and platform contracts that App.CrossStorage is used through. There is a
 * named-file store, a secure key-value store, and a local-machine key-value store that can also
 * download URLs, plus a few device utilities.
 */
using System;
using System.Threading.Tasks;

namespace EvsaLio.Interfaces
{
    public interface ICrossStorage
    {
        ICrossStorageSecure Secure { get; }
        ICrossStorageLocalMachine LocalMachine { get; }

        Task DeleteFile(string name);
        Task Flush();
        Task<byte[]> LoadFile(string name);
        Task SaveFile(string name, byte[] buffer);
        Task Vacuum();
    }

    public interface ICrossStorageSecure
    {
        Task Flush();
        /// <summary>
        /// The factory supplies the result for a key with no value; PreferencesForm passes () =&gt;
        /// false, so unset flags read as false.
        /// </summary>
        Task<T> GetObject<T>(string key, Func<T> defaultValue);
        Task<T> GetObjectAndMigrate<T>(string key, string oldKey, string migratedAppVersion, Func<T> defaultValue);
        Task InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null);
        Task InvalidateObject<T>(string key);
        Task Vacuum();
    }

    public interface ICrossStorageLocalMachine
    {
        Task<T> GetObject<T>(string key, Func<T> defaultValue);
        /// <summary>
        /// Utils.ImageSourceFromUrl treats any exception thrown here as a failed download and uses
        /// the placeholder image.
        /// </summary>
        Task<byte[]> DownloadUrl(string url, bool alwaysFetch = false, DateTimeOffset? absoluteExpiration = null);
        Task InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null);
        Task InvalidateObject<T>(string key);
        Task Flush();
        Task Vacuum();
    }

    public interface ICrossUtils
    {
        void DeleteFile(string path);
        float GetCompatibleCornerRadius(float radius);
        void OpenDateAndTimeSettings();
    }
}
