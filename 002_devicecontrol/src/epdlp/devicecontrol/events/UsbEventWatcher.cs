/*
 * Holds WMI event watchers for volume, disk and PnP entity changes along with a running flag and a
 * lock object, all left unset by the constructor. Stop, Dispose and the finalizer all end in
 * Cleanup, and lookups by mount path search the device list kept by the watcher.
 */
using System;
using System.Management;

namespace epdlp.devicecontrol.events
{
    internal partial class UsbEventWatcher : IUsbEventWatcher
    {
        private object _eventLock;
        private ManagementEventWatcher _volumeChangeEventWatcher;
        private ManagementEventWatcher _volumeFsUpdateEventWatcher;
        private ManagementEventWatcher _diskReadOnlyAttrEventWatcher;
        private ManagementEventWatcher _volumeCreationEventWatcher;
        private ManagementEventWatcher _volumeDriveLetterEventWatcher;
        private ManagementEventWatcher _pnpEntityInstanceCreationEventWatcher;
        private ManagementEventWatcher _pnpEntityInstanceDeletionEventWatcher;
        private ManagementEventWatcher _pnpEntityInstanceModificationEventWatcher;
        private bool _isRunning;

        internal UsbEventWatcher()
        {
            _eventLock = new object();
            _volumeChangeEventWatcher = null;
            _volumeFsUpdateEventWatcher = null;
            _diskReadOnlyAttrEventWatcher = null;
            _volumeCreationEventWatcher = null;
            _volumeDriveLetterEventWatcher = null;
            _pnpEntityInstanceCreationEventWatcher = null;
            _pnpEntityInstanceDeletionEventWatcher = null;
            _pnpEntityInstanceModificationEventWatcher = null;
            _isRunning = false;
        }

        private void OnDispose()
        {
            Cleanup();
        }

        private void OnFinalize()
        {
            Cleanup();
        }

        /// <summary>
        /// Stopping does the same cleanup as disposing, so a stopped watcher holds no event
        /// watchers.
        /// </summary>
        internal override void Stop()
        {
            Cleanup();
        }

        /// <summary>
        /// Returns the first device whose mounted paths contain the exact name, or null when none
        /// does.
        /// </summary>
        internal IUsbEventWatcher.UsbDeviceEventArgs FindDeviceFromVolumeName(string volumeName)
        {
            foreach (IUsbEventWatcher.UsbDeviceEventArgs usbDevice in _usbDeviceList)
            {
                if (usbDevice.MountedDirectoryPaths.Contains(volumeName))
                {
                    GC.KeepAlive(this);
                    return usbDevice;
                }
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// The base Dispose runs in a finally block, so it still executes when cleanup throws, on
        /// both the dispose and the finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    OnDispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    OnFinalize();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
