// Stand-ins for Microsoft.AppCenter (analytics and crash reports: printed to the console),
// Xamarin.Forms.Maps (a renderer-backed map control: a plain view here) and the camera permission of
// Xamarin.Essentials (the phone grants it). None of these is served here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services) =>
            Console.WriteLine($"appcenter: start {string.Join(", ", Array.ConvertAll(services, s => s.Name))}");
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) =>
            Console.WriteLine($"appcenter: event {name} {string.Join(", ", properties ?? new Dictionary<string, string>())}");
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
    }
}

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class Pin
    {
    }

    public class Map : View
    {
        public IList<Pin> Pins { get; } = new List<Pin>();
        public bool IsShowingUser { get; set; }
    }
}

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted,
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
    }
}
