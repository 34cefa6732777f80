// Stand-in for the phone's Xamarin.Forms platform (no Android, iOS or GTK head runs here): platform
// services over a single-threaded main loop, a phone-sized device, and animations that finish at once.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace EvsaLio.Phone
{
    /// <summary>
    /// The main thread's loop: a blocking queue of work, which is also the thread's SynchronizationContext.
    /// Animation ticks are work too, but do not count as activity.
    /// </summary>
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(Action action, bool isTick)> _queue = new BlockingCollection<(Action, bool)>();
        Thread _thread;
        bool _quit;

        public bool IsMainThread => Thread.CurrentThread == _thread;

        public override void Post(SendOrPostCallback callback, object state) => Invoke(() => callback(state));

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (IsMainThread)
                callback(state);
            else
                Post(callback, state);
        }

        public void Invoke(Action action, bool isTick = false) => _queue.Add((action, isTick));

        public void Quit() => _quit = true;

        /// <summary>
        /// Runs the work on this thread until Quit. Once nothing but ticks has run for quietMilliseconds,
        /// calls onIdle, and again every so often while it stays quiet.
        /// </summary>
        public void Run(int quietMilliseconds, Action onIdle)
        {
            _thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            var lastWork = DateTime.UtcNow;
            var lastIdle = DateTime.UtcNow;
            var busy = false;
            while (!_quit)
            {
                if (_queue.TryTake(out var item, quietMilliseconds))
                {
                    try
                    {
                        item.action();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"phone: unhandled {e}");
                    }
                    if (!item.isTick)
                    {
                        busy = true;
                        lastWork = DateTime.UtcNow;
                    }
                }
                var now = DateTime.UtcNow;
                if ((now - lastWork).TotalMilliseconds >= quietMilliseconds && (busy || (now - lastIdle).TotalMilliseconds >= 4 * quietMilliseconds))
                {
                    busy = false;
                    lastIdle = now;
                    onIdle();
                }
            }
        }
    }

    class PlatformServices : IPlatformServices
    {
        readonly MainLoop _loop;

        public PlatformServices(MainLoop loop)
        {
            _loop = loop;
        }

        public bool IsInvokeRequired => !_loop.IsMainThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _loop.Invoke(action);

        public Ticker CreateTicker() => new LoopTicker(_loop);

        public Assembly[] GetAssemblies() => new Assembly[0];

        public string GetHash(string input) => input.GetHashCode().ToString("x");

        public string GetMD5Hash(string input) => GetHash(input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                default: return 18;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException("The phone stand-in loads no URIs.");

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("The phone stand-in has no isolated storage.");

        public void OpenUriAction(Uri uri) => Console.WriteLine($"open uri: {uri}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(state => _loop.Invoke(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => _loop.Quit();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
    }

    /// <summary>
    /// Ticks the animations on the main loop at 60 per second while any runs. (A ticker that finishes
    /// animations at once would spin the badge's endless rotation without a pause.)
    /// </summary>
    class LoopTicker : Ticker
    {
        readonly MainLoop _loop;
        Timer _timer;
        int _pending;

        public LoopTicker(MainLoop loop)
        {
            _loop = loop;
        }

        protected override void EnableTimer()
        {
            _timer = new Timer(state =>
            {
                if (Interlocked.Exchange(ref _pending, 1) == 0)
                    _loop.Invoke(() => { _pending = 0; SendSignals(); }, true);
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(411, 731);

        public override double ScalingFactor => 2.625;
    }

    /// <summary>
    /// Application.Properties are not kept by this phone.
    /// </summary>
    class NoProperties : IDeserializer
    {
        public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());

        public Task SerializePropertiesAsync(IDictionary<string, object> properties) => Task.CompletedTask;
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
