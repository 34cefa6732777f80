// Stand-in for the phone's devices that the app reaches through its own interfaces: the Bluetooth barcode
// scanner (fed by the typed `scan` command) and the platform utilities (ICrossUtils).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvsaLio.Interfaces;

namespace EvsaLio.Phone
{
    public class PhoneScanner : CrossBarcode
    {
        public const string DeviceName = "Phone Scanner";

        public override List<string> GetDeviceNames() => new List<string> { DeviceName };

        public override Task Connect(string deviceName)
        {
            if (deviceName != DeviceName)
                throw new BluetoothDeviceNotFound();

            IsConnected = true;
            ConnectedDeviceType = DeviceType.Classic;
            Connected?.Invoke(this, new EventArgs());
            return Task.CompletedTask;
        }

        public override void Disconnect()
        {
            IsConnected = false;
            ConnectedDeviceType = DeviceType.None;
            Disconnected?.Invoke(this, new EventArgs());
        }

        public void ScanBarcode(string barcode)
        {
            if (!IsConnected)
            {
                Console.WriteLine("scanner: no scanner is connected");
                return;
            }
            Scan?.Invoke(this, new ScanEventArgs { Barcode = barcode });
        }
    }

    public class PhoneUtils : ICrossUtils
    {
        public void DeleteFile(string path) => File.Delete(path);

        public float GetCompatibleCornerRadius(float radius) => radius;

        public void OpenDateAndTimeSettings() => Console.WriteLine("settings: date and time settings opened");
    }
}
