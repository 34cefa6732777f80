// Stand-ins for the device plugins (not served here): Plugin.Connectivity (the network, switched by the
// phone stand-in), Plugin.Geolocator (the GPS, fed by the phone stand-in), Plugin.Media (a camera that
// draws a plain JPEG) and Plugin.SimpleAudioPlayer (prints the sound it plays).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Plugin.Geolocator.Abstractions;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }
}

namespace Plugin.Connectivity
{
    public class Connectivity
    {
        bool _isConnected = true;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected == value) return;
                _isConnected = value;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = value });
            }
        }
    }

    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Accuracy { get; set; }
        public double Altitude { get; set; }
        public double Heading { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Speed { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; set; }
    }
}

namespace Plugin.Geolocator
{
    public class Geolocator
    {
        public event EventHandler<PositionEventArgs> PositionChanged;

        bool _isListening;

        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance)
        {
            _isListening = true;
            return Task.FromResult(true);
        }

        public void ReportPosition(Position position)
        {
            if (_isListening)
                PositionChanged?.Invoke(this, new PositionEventArgs { Position = position });
        }
    }

    public static class CrossGeolocator
    {
        public static Geolocator Current { get; } = new Geolocator();
    }
}

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream() => File.OpenRead(Path);

        public void Dispose()
        {
        }
    }
}

namespace Plugin.Media
{
    public class Media
    {
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var folder = Path.Combine(Path.GetTempPath(), "evsalio-camera", options.Directory);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, options.Name + ".jpg");

            using (var bitmap = new SKBitmap(320, 240))
            using (var canvas = new SKCanvas(bitmap))
            using (var paint = new SKPaint { Color = SKColors.SteelBlue })
            {
                canvas.Clear(SKColors.LightGray);
                canvas.DrawCircle(160, 120, 80, paint);
                using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 80))
                    File.WriteAllBytes(path, data.ToArray());
            }

            return Task.FromResult(new MediaFile(path));
        }
    }

    public static class CrossMedia
    {
        public static Media Current { get; } = new Media();
    }
}

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(string fileName);
        void Play();
    }

    class ConsoleAudioPlayer : ISimpleAudioPlayer
    {
        string _fileName;

        public bool Load(string fileName)
        {
            _fileName = fileName;
            return true;
        }

        public void Play() => Console.WriteLine($"sound: {_fileName}");
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new ConsoleAudioPlayer();
    }
}
