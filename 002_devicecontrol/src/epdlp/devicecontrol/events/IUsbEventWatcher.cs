using System;
using System.Collections.Generic;

namespace epdlp.devicecontrol.events
{
    /// <summary>
    /// Base of the USB event watchers: a disposable that can be stopped, and what it knows of each
    /// USB device.
    /// </summary>
    internal abstract class IUsbEventWatcher : IDisposable
    {
        /// <summary>
        /// One USB device: its properties, and the
        /// paths it is mounted at.
        /// </summary>
        internal class UsbDeviceEventArgs : EventArgs
        {
            internal class UsbDeviceProperties
            {
                internal string DeviceSystemPath;
                internal string PNPDeviceID;
                internal string Product;
                internal string Vendor;
                internal string SerialNumber;
                internal char DriveLetter;
            }

            internal UsbDeviceProperties Device;
            internal List<string> MountedDirectoryPaths = new List<string>();
        }

        internal abstract void Start();

        internal abstract void Stop();

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~IUsbEventWatcher()
        {
            Dispose(false);
        }
    }
}
