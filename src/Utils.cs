/*
 * Gathers static helpers used across the app, several of which forward to Datatier.Utils. The ones
 * with state share a single Random, and the Xamarin.Forms Device provides timers, screen size and
 * the main thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace EvsaLio
{
    public static class Utils
    {
        /// <summary>
        /// Converted to Datatier.Utils.LogLevel by numeric value, so the order must match that
        /// enum.
        /// </summary>
        public enum LogLevel
        {
            Info,
            Warning,
            Error,
        }

        static readonly Random _random = new Random();

        public static void Log(LogLevel level, string message) => Datatier.Utils.Log((Datatier.Utils.LogLevel)level, message);

        public static void Log(string message) => Log(LogLevel.Info, message);

        public static long NowMilliseconds() => Datatier.Utils.NowMilliseconds();

        public static long TimePartsToMilliseconds(long? hour = null, long? minute = null, long? second = null, long? ms = null) =>
            Datatier.Utils.TimePartsToMilliseconds(hour, minute, second, ms);

        public static void SetTimeout(int ms, Action action)
        {
            // Returning false stops the timer after its first tick, so the action runs once.
            Device.StartTimer(TimeSpan.FromMilliseconds(ms), () =>
            {
                action();
                return false;
            });
        }

        /// <summary>
        /// Compares scaled screen units; for example, a 360 by 640 screen has a shorter side of
        /// 360, so it is not large.
        /// </summary>
        public static bool IsLargeDevice() => ShortestDeviceLength() >= 600;

        public static double ShortestDeviceLength()
        {
            var size = Device.Info.ScaledScreenSize;
            return Math.Min(size.Width, size.Height);
        }

        public static async Task<ImageSource> ImageSourceFromUrl(string url)
        {
            byte[] bytes;
            try
            {
                bytes = await App.CrossStorage.LocalMachine.DownloadUrl(url);
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"Failed to download {url}: {e.Message}");
                bytes = Images.MissingImage.Bytes;
            }
            // The factory opens a new stream over the same bytes on each call.
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }

        public static T Clone<T>(T source)
        {
            // A JSON round trip, so only serialized members are copied, and nested objects are new
            // instances; null gives default(T).
            return source == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }

        /// <summary>
        /// Copies the public fields that both types have under the same name and type.
        /// </summary>
        public static TTo ShallowConvert<TFrom, TTo>(this TFrom source) where TTo : new()
        {
            var result = new TTo();
            foreach (var fromField in typeof(TFrom).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var toField = typeof(TTo).GetField(fromField.Name, BindingFlags.Public | BindingFlags.Instance);
                // Skips readonly fields and mismatched types. For example, a string field present
                // in both types is copied, while an int source into a long target is skipped,
                // because IsAssignableFrom is false between different value types.
                if (toField != null && !toField.IsInitOnly && toField.FieldType.IsAssignableFrom(fromField.FieldType))
                    toField.SetValue(result, fromField.GetValue(source));
            }
            return result;
        }

        /// <summary>
        /// "a.b.c" becomes a * 1000000 + b * 1000 + c, so versions compare as numbers; each part is 0 to 999.
        /// </summary>
        public static long ParseVersion(string version)
        {
            var parts = version.Split('.');
            if (parts.Length != 3)
                throw new FormatException($"Invalid version \"{version}\"");

            long result = 0;
            foreach (var part in parts)
            {
                var number = long.Parse(part);
                if (number < 0 || number > 999)
                    throw new FormatException($"Invalid version \"{version}\"");
                // "1.2.3" becomes ((0 × 1000 + 1) × 1000 + 2) × 1000 + 3 = 1002003. "1.2" and
                // "1.1000.0" throw FormatException, and long.Parse throws on a part that is not a
                // number.
                result = result * 1000 + number;
            }
            return result;
        }

        public static Color RandomColor() => Color.FromRgb(_random.Next(256), _random.Next(256), _random.Next(256));

        public static double RandomDouble() => _random.NextDouble();

        /// <summary>
        /// Lazy, so factory runs again on each enumeration of the result.
        /// </summary>
        public static IEnumerable<T> Repeat<T>(int count, Func<T> factory) => Enumerable.Range(0, count).Select(i => factory());

        public static Task RunOnMainThread(Func<Task> action)
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // The returned task completes only after the task from action completes on the main
            // thread, and an exception from action is passed to whoever awaits.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await action();
                    taskCompletionSource.SetResult(true);
                }
                catch (Exception e)
                {
                    taskCompletionSource.SetException(e);
                }
            });
            return taskCompletionSource.Task;
        }
    }
}
