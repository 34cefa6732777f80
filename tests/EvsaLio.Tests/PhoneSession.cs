/*
 * Runs one end-to-end session: a ServerHost on a free port in the test process, whose Store the
 * test can seed and inspect, and the phone program as a child dotnet process given its own data
 * folder and the server's URL. The phone's standard output is read line by line on a background
 * thread; the lines before each "--- end of screen ---" marker become one screen, and every line
 * also goes into the full output. Commands go to the phone's standard input, and Send, Tap, Type
 * and LogIn return the first later screen holding all expected texts, so each call acts and then
 * waits. The _screens lock guards _screens, _lines and _current, which both threads touch.
 * Disposing kills the phone, stops the server, deletes the data folder and then throws if the
 * output contained "phone: unhandled".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Server;

namespace EvsaLio.Tests
{
    /// <summary>
    /// A fresh server stand-in in this process and the phone stand-in (the app's start) as a child
    /// process against it, driven by typed commands the way its user drives it.
    /// </summary>
    public sealed class PhoneSession : IAsyncDisposable
    {
        /// <summary>
        /// The configuration is read from the test's own output path: Release if a Release folder
        /// is in it, otherwise Debug, and the phone must be built the same way for net10.0.
        /// </summary>
        static readonly string PhoneDll = Path.Combine(RepositoryRoot(), "stubs", "Phone", "bin",
            AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug", "net10.0", "EvsaLio.Phone.dll");

        /// <summary>
        /// Completed screens in order of arrival; Screen is the last one.
        /// </summary>
        readonly List<string> _screens = new List<string>();
        readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Lines of the screen still being printed, moved into _screens as one text at the marker.
        /// </summary>
        readonly List<string> _current = new List<string>();
        Process _process;

        public ServerHost Server { get; private set; }
        /// <summary>
        /// Fixed for the session and kept across StopPhone and StartPhone, which lets a restarted
        /// phone find what it saved.
        /// </summary>
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "evsalio-test-" + Guid.NewGuid().ToString("N"));
        public Store Store => Server.Store;

        public string Screen
        {
            get { lock (_screens) return _screens.LastOrDefault() ?? ""; }
        }

        public string Output
        {
            get { lock (_screens) return string.Join("\n", _lines); }
        }

        public static async Task<PhoneSession> Start(Action<Store> seed = null, params string[] expected)
        {
            var session = new PhoneSession { Server = await ServerHost.StartAsync(0) };
            // The seed action runs after seed.json is loaded but before the phone starts, so the
            // phone's first request already sees the change.
            seed?.Invoke(session.Store);
            session.StartPhone();
            // Without expected texts the session waits for the login screen.
            session.WaitFor(expected.Length > 0 ? expected : new[] { "screen: LoginForm", "] Login" });
            return session;
        }

        /// <summary>
        /// The seed's hub worker logged in at Central Hub with the route selected.
        /// </summary>
        public static async Task<PhoneSession> StartHubWorkerOnRoute(string route, Action<Store> seed = null)
        {
            var session = await Start(seed);
            session.LogIn("hub", "hub123", "screen: SiteForm", "Central Hub");
            session.Tap("Tap to select route", "Select Route");
            // "Tap to view" must appear on the route screen before the session is handed back.
            session.Tap($"row: {route}", $"Metro - {route}", "Tap to view");
            return session;
        }

        /// <summary>
        /// The phone against a server that can't be reached.
        /// </summary>
        public static async Task<PhoneSession> StartWithServerDown(params string[] expected)
        {
            var session = new PhoneSession { Server = await ServerHost.StartAsync(0) };
            // Starting and stopping at once leaves Server.Url naming a real loopback address where
            // nothing answers.
            await session.Server.App.StopAsync();
            session.StartPhone();
            session.WaitFor(expected);
            return session;
        }

        static string RepositoryRoot()
        {
            // Walks up from the test binaries' folder to the first one holding EvsaLio.slnx; if
            // none does, Parent turns null and the next check throws.
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!System.IO.File.Exists(Path.Combine(directory.FullName, "EvsaLio.slnx")))
                directory = directory.Parent;
            return directory.FullName;
        }

        public void StartPhone()
        {
            lock (_screens)
            {
                // _lines is kept, so Output spans restarts, while screens start over, so WaitFor
                // matches only screens of the new process.
                _screens.Clear();
                _current.Clear();
            }
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each item as its own argument, so a path with spaces stays
            // whole.
            foreach (var argument in new[] { PhoneDll, "--data", DataFolder, "--server", Server.Url })
                info.ArgumentList.Add(argument);
            _process = Process.Start(info);
            _process.OutputDataReceived += (sender, e) =>
            {
                // Data is null once the output stream closes, as when the phone exits.
                if (e.Data == null)
                    return;
                lock (_screens)
                {
                    _lines.Add(e.Data);
                    // The marker line goes into _lines but not into the screen text.
                    if (e.Data == "--- end of screen ---")
                    {
                        _screens.Add(string.Join("\n", _current));
                        _current.Clear();
                    }
                    else
                        _current.Add(e.Data);
                }
            };
            _process.BeginOutputReadLine();
        }

        public async Task StopPhone()
        {
            // Asks the phone to quit through its input and waits up to 20 seconds before killing
            // it.
            _process.StandardInput.WriteLine("quit");
            if (!_process.WaitForExit(20000))
                _process.Kill();
            await Task.Yield();
        }

        /// <summary>
        /// Types the command and returns the first screen printed after it that holds every expected text.
        /// </summary>
        public string Send(string command, params string[] expected)
        {
            int seen;
            // Counting screens before the command is written means a screen already printed can't
            // satisfy the wait; with 4 screens so far the search starts at index 4.
            lock (_screens) seen = _screens.Count;
            _process.StandardInput.WriteLine(command);
            return WaitFor(seen, expected);
        }

        public string WaitFor(params string[] expected)
        {
            return WaitFor(0, expected);
        }

        string WaitFor(int from, string[] expected)
        {
            // Polls every 50 ms for up to 30 seconds, scanning from index from, so the earliest
            // matching screen wins; with no expected texts the first screen at or after from
            // matches.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                lock (_screens)
                {
                    for (var i = from; i < _screens.Count; i++)
                        if (expected.All(_screens[i].Contains))
                            return _screens[i];
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException($"No screen held \"{string.Join("\", \"", expected)}\". Last screen:\n{Screen}\nOutput:\n{Output}");
        }

        /// <summary>
        /// The number of the first target on the current screen whose line holds the text.
        /// </summary>
        public int Target(string text)
        {
            foreach (var line in Screen.Split('\n'))
            {
                // Targets are lines like "[3] Login"; with text "Login" this returns 3, and only
                // the latest screen is searched, first line first.
                var match = Regex.Match(line, @"^\[(\d+)\] (.*)$");
                if (match.Success && match.Groups[2].Value.Contains(text))
                    return int.Parse(match.Groups[1].Value);
            }
            throw new InvalidOperationException($"No target \"{text}\" on the screen:\n{Screen}");
        }

        /// <summary>
        /// The number is read from the current screen before the tap is sent, so the text must be
        /// on the latest screen.
        /// </summary>
        public string Tap(string text, params string[] expected) => Send($"tap {Target(text)}", expected);

        public string Type(string target, string text, params string[] expected) => Send($"type {Target(target)} {text}", expected);

        public string LogIn(string userName, string password, params string[] expected)
        {
            var userNameEntry = Target("entry");
            Send($"type {userNameEntry} {userName}", userName);
            // The password entry is taken to be the target right after the user-name entry; the
            // wait is for one asterisk per character, nine for "driver123".
            Send($"type {userNameEntry + 1} {password}", new string('*', password.Length));
            return Tap("Login", expected);
        }

        public string ConnectScanner()
        {
            Tap("Scanner not connected", "row: Phone Scanner");
            var screen = Tap("row: Phone Scanner", "screen:");
            // Sends "show" until a returned screen no longer says "Scanner not connected".
            while (screen.Contains("Scanner not connected"))
                screen = Send("show", "screen:");
            return screen;
        }

        public string OpenMenu(string choice, params string[] expected)
        {
            // The menu screen must list the choice before it is tapped.
            Tap("Menu", choice);
            return Tap(choice, expected);
        }

        /// <summary>
        /// Waits for the server's store to show what the app sent (queued requests go in the background).
        /// </summary>
        public void WaitUntil(Func<Store, bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                // The condition runs under a lock on the Store object, checked every 100 ms for up
                // to 30 seconds.
                lock (Store)
                {
                    if (condition(Store))
                        return;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException($"The server's store never met the condition. Last screen:\n{Screen}\nOutput:\n{Output}");
        }

        /// <summary>
        /// Puts the seed's driver on route 1 at the stop with the given sort order, as the server would
        /// after an earlier session.
        /// </summary>
        public static Action<Store> DriverOnRoute(int stop, string action) => store =>
        {
            var route = store.routes.Find(r => r._id == "route-1");
            route.currentRunnerUser_id = "user-driver";
            route.currentRunnerRouteStop_id = $"route-1-stop-{stop}";
            route.currentRunnerStopDriverAction = action;
        };

        public RunnerShipmentStop Stop(string trackingNumber, int sortOrder) =>
            Store.Shipment(trackingNumber).stops.Find(s => s.sortOrder == sortOrder);

        public async ValueTask DisposeAsync()
        {
            // The phone is killed only if still running, and the check for "phone: unhandled"
            // comes after the server is stopped and the folder deleted, so cleanup happens even
            // when it throws.
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            await Server.App.StopAsync();
            if (Directory.Exists(DataFolder))
                Directory.Delete(DataFolder, true);
            if (Output.Contains("phone: unhandled"))
                throw new InvalidOperationException($"The app threw:\n{Output}");
        }
    }
}
