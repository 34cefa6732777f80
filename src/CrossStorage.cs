/*
 * A storage facade over a secure store and a local-machine store: files and log lines go to
 * LocalMachine under "Files." and "Log." keys, each write or delete is flushed at once, and Flush,
 * Vacuum and Sync act on both stores in turn.
 */
using EvsaLio.Interfaces;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace EvsaLio
{
    public class CrossStorage : ICrossStorage
    {
        public ICrossStorageSecure Secure { get; set; }

        public ICrossStorageLocalMachine LocalMachine { get; set; }

        public CrossStorage()
        {
            Secure = new CrossStorageSecure();
            LocalMachine = new CrossStorageLocalMachine();
        }

        public async Task DeleteFile(string name)
        {
            await LocalMachine.InvalidateObject<byte[]>($"Files.{name}");
            await LocalMachine.Flush();
        }

        public async Task<bool> FileExists(string name)
        {
            // The fallback yields null, so a missing entry reads as null and reports false.
            return (await LocalMachine.GetObject($"Files.{name}", () => { return (byte[])null; }) != null);
        }

        public async Task Flush()
        {
            await Secure.Flush();
            await LocalMachine.Flush();
        }

        public async Task Log(string message)
        {
            // Keys use the round-trip local timestamp, so entries sort by time; two messages with
            // an identical timestamp share one key.
            await LocalMachine.InsertObject($"Log.{DateTime.Now:O}", message);
            await LocalMachine.Flush();
        }

        public async Task<byte[]> LoadFile(string name)
        {
            return await LocalMachine.GetObject($"Files.{name}", () => { return (byte[])null; });
        }

        public async Task SaveFile(string name, byte[] buffer)
        {
            await LocalMachine.InsertObject($"Files.{name}", buffer);
            await LocalMachine.Flush();
        }

        public void Shutdown()
        {
            Akavache.BlobCache.EnsureInitialized();
            // Blocks the caller until the cache has shut down.
            Akavache.BlobCache.Shutdown().Wait();
        }

        public async Task Sync()
        {
            await Vacuum();
            await Flush();
        }

        public async Task Vacuum()
        {
            await Secure.Vacuum();
            await LocalMachine.Vacuum();
        }
    }
}
