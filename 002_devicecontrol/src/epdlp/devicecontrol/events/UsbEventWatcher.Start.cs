using System;
using System.Collections.Generic;
using System.Management;

namespace epdlp.devicecontrol.events
{
    internal partial class UsbEventWatcher
    {
        /// <summary>
        /// The USB devices present, with the paths their volumes are mounted at; kept by the event
        /// handlers under _eventLock.
        /// </summary>
        private List<IUsbEventWatcher.UsbDeviceEventArgs> _usbDeviceList = new List<IUsbEventWatcher.UsbDeviceEventArgs>();

        /// <summary>
        /// Creates and starts the WMI watchers; does nothing when already running.
        /// </summary>
        internal override void Start()
        {
            // The lock keeps two concurrent Start calls from creating two sets of watchers.
            // Handlers also take it, so any event that fires while Start runs waits until
            // _isRunning is set.
            lock (_eventLock)
            {
                if (_isRunning)
                {
                    return;
                }
                _volumeChangeEventWatcher = Watch("SELECT * FROM Win32_VolumeChangeEvent", OnVolumeChange);
                // WITHIN 1 makes WMI poll once a second. Comparing with PreviousInstance limits
                // each modification watcher to changes in that one property.
                _volumeFsUpdateEventWatcher = Watch("SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_Volume' AND TargetInstance.FileSystem <> PreviousInstance.FileSystem", OnVolumeRefresh);
                // A volume that gets its drive letter after it is created is attached here,
                // through the same handler as a new volume.
                _volumeDriveLetterEventWatcher = Watch("SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_Volume' AND TargetInstance.DriveLetter <> PreviousInstance.DriveLetter", OnVolumeArrived);
                _diskReadOnlyAttrEventWatcher = Watch("SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_DiskDrive' AND TargetInstance.Capabilities <> PreviousInstance.Capabilities", OnDiskRefresh);
                _volumeCreationEventWatcher = Watch("SELECT * FROM __InstanceCreationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_Volume'", OnVolumeArrived);
                _pnpEntityInstanceCreationEventWatcher = Watch("SELECT * FROM __InstanceCreationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity'", OnPnPEntityArrived);
                _pnpEntityInstanceDeletionEventWatcher = Watch("SELECT * FROM __InstanceDeletionEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity'", OnPnPEntityRemoved);
                // A modified PnP entity goes through the arrival handler, so Track re-reads the
                // properties of a device it already lists.
                _pnpEntityInstanceModificationEventWatcher = Watch("SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity'", OnPnPEntityArrived);
                _isRunning = true;
            }
        }

        /// <summary>
        /// The watcher is started before it is returned, so it can fire before its field is
        /// assigned. The handler runs on a WMI thread, not the caller's.
        /// </summary>
        private static ManagementEventWatcher Watch(string query, Action<ManagementBaseObject> handler)
        {
            ManagementEventWatcher watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += (sender, e) => handler(e.NewEvent);
            watcher.Start();
            return watcher;
        }

        /// <summary>
        /// Stops, disposes and forgets each watcher; safe to call more than once.
        /// </summary>
        private void Cleanup()
        {
            ManagementEventWatcher[] watchers;
            lock (_eventLock)
            {
                watchers = new[]
                {
                    _volumeChangeEventWatcher, _volumeFsUpdateEventWatcher, _diskReadOnlyAttrEventWatcher,
                    _volumeCreationEventWatcher, _volumeDriveLetterEventWatcher, _pnpEntityInstanceCreationEventWatcher,
                    _pnpEntityInstanceDeletionEventWatcher, _pnpEntityInstanceModificationEventWatcher,
                };
                // Fields are cleared and _isRunning is reset under the lock, so a later Start
                // creates new watchers instead of finding disposed ones.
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
            // Stopped outside the lock: a handler still running on a watcher's thread may be
            // waiting for it.
            foreach (ManagementEventWatcher watcher in watchers)
            {
                if (watcher != null)
                {
                    watcher.Stop();
                    watcher.Dispose();
                }
            }
        }

        private static ManagementBaseObject Target(ManagementBaseObject e)
        {
            // The as cast gives null when the value is not a WMI object.
            return e.GetPropertyValue("TargetInstance") as ManagementBaseObject;
        }

        /// <summary>
        /// The PnP entity's properties when it is a USB device (USB\VID_...), else null.
        /// </summary>
        private static IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties UsbDeviceProperties(ManagementBaseObject entity)
        {
            string vid = null, pid = null, serial = null;
            string deviceId = ManagementHelpers.GetStringProperty(entity, "DeviceID");
            // Entities whose DeviceID does not parse as a USB device ID, such as disks and
            // volumes, are ignored.
            if (deviceId == null || !USBUtilities.parseUSBDeviceId(deviceId, ref vid, ref pid, ref serial))
            {
                return null;
            }
            IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties properties = new IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties();
            // DeviceSystemPath is the key that list entries are matched on, ignoring case.
            properties.DeviceSystemPath = deviceId;
            properties.PNPDeviceID = ManagementHelpers.GetStringProperty(entity, "PNPDeviceID");
            properties.Product = ManagementHelpers.GetStringProperty(entity, "Name");
            properties.Vendor = ManagementHelpers.GetStringProperty(entity, "Manufacturer");
            // The serial comes from the parsed device ID, not from a WMI property.
            properties.SerialNumber = serial;
            return properties;
        }

        /// <summary>
        /// The USB device behind a disk: the USB storage device (USBSTOR) or the USB controller of a
        /// SCSI disk (UAS); null for no disk or a disk that is not on USB.
        /// </summary>
        private static IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties UsbDeviceBehind(IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties disk)
        {
            string diskPnpId = disk?.PNPDeviceID;
            if (diskPnpId == null)
            {
                return null;
            }
            IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties controller = diskPnpId.StartsWith("USBSTOR\\", StringComparison.OrdinalIgnoreCase)
                ? USBUtilities.GetUSBSTORControllerProperties(diskPnpId, disk.SerialNumber)
                : USBUtilities.GetSCSIControllerProperties(diskPnpId);
            // The controller is read again as a PnP entity so that its key matches the entry
            // OnPnPEntityArrived made. A volume therefore joins the same entry as its device.
            return controller == null ? null : UsbDeviceProperties(USBUtilities.pnpEntity(controller.DeviceSystemPath));
        }

        /// <summary>
        /// The list's entry for the device, added when missing, with its properties refreshed.
        /// </summary>
        private IUsbEventWatcher.UsbDeviceEventArgs Track(IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties device)
        {
            // Callers hold _eventLock. There is at most one entry per DeviceSystemPath, compared
            // ignoring case.
            IUsbEventWatcher.UsbDeviceEventArgs entry = _usbDeviceList.Find(d => string.Equals(d.Device.DeviceSystemPath, device.DeviceSystemPath, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new IUsbEventWatcher.UsbDeviceEventArgs();
                _usbDeviceList.Add(entry);
            }
            // Replacing Device leaves the entry's MountedDirectoryPaths as they were.
            entry.Device = device;
            return entry;
        }

        private void OnPnPEntityArrived(ManagementBaseObject e)
        {
            // The WMI reads run before the lock is taken, so the lock guards only the list.
            IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties device = UsbDeviceProperties(Target(e));
            if (device != null)
            {
                lock (_eventLock)
                {
                    Track(device);
                }
            }
        }

        private void OnPnPEntityRemoved(ManagementBaseObject e)
        {
            // Removing the entry drops its mount paths with it. A null id matches nothing, because
            // every tracked path comes from a non-null DeviceID.
            string deviceId = USBUtilities.GetInstanceID(Target(e));
            lock (_eventLock)
            {
                _usbDeviceList.RemoveAll(d => string.Equals(d.Device.DeviceSystemPath, deviceId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// A volume arrived or got a drive letter: its mount path (E:\) joins the USB device behind it.
        /// </summary>
        private void OnVolumeArrived(ManagementBaseObject e)
        {
            string mountPath = ManagementHelpers.GetStringProperty(Target(e), "Name");
            // Volumes whose Name is not a drive path are skipped.
            if (mountPath != null && USBUtilities.isDriveLetter(mountPath))
            {
                AddMountPath(mountPath);
            }
        }

        /// <summary>
        /// Win32_VolumeChangeEvent: EventType 2 is an arrival, 3 a removal of the drive DriveName (E:).
        /// </summary>
        private void OnVolumeChange(ManagementBaseObject e)
        {
            string driveName = ManagementHelpers.GetStringProperty(e, "DriveName");
            string eventType = ManagementHelpers.GetStringProperty(e, "EventType");
            if (driveName == null)
            {
                return;
            }
            // "E:" becomes "E:\" to match the Win32_Volume names stored by the other handlers.
            // EventType is compared as text.
            string mountPath = driveName.EndsWith("\\") ? driveName : driveName + "\\";
            if (eventType == "2")
            {
                AddMountPath(mountPath);
            }
            else if (eventType == "3")
            {
                lock (_eventLock)
                {
                    foreach (IUsbEventWatcher.UsbDeviceEventArgs device in _usbDeviceList)
                    {
                        // A removal needs no device lookup: the path is dropped from every entry.
                        device.MountedDirectoryPaths.Remove(mountPath);
                    }
                }
            }
        }

        private void AddMountPath(string mountPath)
        {
            // The disk and controller are looked up before the lock is taken. mountPath[0] is the
            // drive letter.
            IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties device = UsbDeviceBehind(USBUtilities.GetDiskProperties(mountPath[0]));
            if (device == null)
            {
                return;
            }
            lock (_eventLock)
            {
                IUsbEventWatcher.UsbDeviceEventArgs entry = Track(device);
                // The volume-change, creation and drive-letter watchers can all report one volume,
                // so each path is added only once.
                if (!entry.MountedDirectoryPaths.Contains(mountPath))
                {
                    entry.MountedDirectoryPaths.Add(mountPath);
                }
            }
        }

        /// <summary>
        /// A volume's file system changed: the properties of the device behind it are read again.
        /// </summary>
        private void OnVolumeRefresh(ManagementBaseObject e)
        {
            string mountPath = ManagementHelpers.GetStringProperty(Target(e), "Name");
            if (mountPath != null && USBUtilities.isDriveLetter(mountPath))
            {
                Refresh(UsbDeviceBehind(USBUtilities.GetDiskProperties(mountPath[0])));
            }
        }

        /// <summary>
        /// A disk's read-only attribute changed: the properties of the devices mounted from it are
        /// read again.
        /// </summary>
        private void OnDiskRefresh(ManagementBaseObject e)
        {
            List<string> mountPaths = new List<string>();
            lock (_eventLock)
            {
                // The paths are copied under the lock, and the WMI queries below run outside it.
                _usbDeviceList.ForEach(d => mountPaths.AddRange(d.MountedDirectoryPaths));
            }
            string diskId = ManagementHelpers.GetStringProperty(Target(e), "DeviceID");
            foreach (string mountPath in mountPaths)
            {
                IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties disk = USBUtilities.GetDiskProperties(mountPath[0]);
                // Two mount paths on one disk refresh the same device twice, which only repeats
                // the update.
                if (string.Equals(disk?.DeviceSystemPath, diskId, StringComparison.OrdinalIgnoreCase))
                {
                    Refresh(UsbDeviceBehind(disk));
                }
            }
        }

        private void Refresh(IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties device)
        {
            if (device == null)
            {
                return;
            }
            lock (_eventLock)
            {
                // Unlike Track alone, Refresh never adds a device. It only updates one already
                // listed.
                if (_usbDeviceList.Exists(d => string.Equals(d.Device.DeviceSystemPath, device.DeviceSystemPath, StringComparison.OrdinalIgnoreCase)))
                {
                    Track(device);
                }
            }
        }
    }
}
