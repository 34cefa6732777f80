/*
 * Abstract base for scanner connections: subclasses list device names, connect and disconnect,
 * update IsConnected and ConnectedDeviceType, and report through the Connected, Scan, Disconnected
 * and Error delegates. The nested exception types each carry a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvsaLio
{
    public abstract class CrossBarcode
    {
        /// <summary>
        /// Left for subclasses to create and cancel; nothing in this class touches it.
        /// </summary>
        protected CancellationTokenSource _loopCancellationTokenSource;

        /// <summary>
        /// These are public delegate fields rather than events, so any caller can invoke them or
        /// replace all subscribers by assignment.
        /// </summary>
        public EventHandler Connected;

        public EventHandler<ScanEventArgs> Scan;

        public EventHandler Disconnected;

        public Func<Exception, Task<bool>> Error;

        public bool IsConnected { get; protected set; }

        public DeviceType ConnectedDeviceType { get; protected set; }

        public abstract List<string> GetDeviceNames();

        public abstract Task Connect(string deviceName);

        public abstract void Disconnect();

        public class BluetoothAdapaterNotEnabled : Exception { public BluetoothAdapaterNotEnabled() : base("Bluetooth adapater not enabled.") { } }

        public class BluetoothAdapaterNotFound : Exception { public BluetoothAdapaterNotFound() : base("Bluetooth adapater not found.") { } }

        public class BluetoothDeviceConnectionFailed : Exception { public BluetoothDeviceConnectionFailed() : base("Bluetooth device connection failed.") { } }

        public class BluetoothDeviceNotFound : Exception { public BluetoothDeviceNotFound() : base("Bluetooth device not found.") { } }

        public class BluetoothDeviceSocketCreationFailed : Exception { public BluetoothDeviceSocketCreationFailed() : base("Bluetooth device socket creation failed.") { } }

        public class ScanEventArgs
        {
            public string Barcode;
        }

        public enum DeviceType { Classic, LE, None }
    }
}
