/*
 * Looks up USB devices, volumes, partitions and disks through WMI and copies chosen properties
 * into UsbDeviceProperties. PnP device IDs are split into vendor, product, serial or instance
 * parts, and those parts drive LIKE searches over Win32_PnPEntity, while volume names are
 * normalized to the "X:\" form before Win32_Volume lookups. Association queries walk from a PnP
 * entity to its SCSI controller, from a logical disk to its partition and from a partition to its
 * disk drive. Each query built here escapes its value with EscapeWmiString and keeps only the
 * first object returned.
 */
using System;
using System.Collections.Generic;
using System.Management;
using UsbDeviceProperties = epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties;

namespace epdlp.devicecontrol
{
	internal partial class USBUtilities
	{

		/// <summary>
		/// Pair of IDs read from a Win32_USBControllerDevice association; both stay empty when the
		/// association text cannot be split.
		/// </summary>
		internal class DeviceId
		{
			internal string USBControllerDeviceID = string.Empty;

			internal string PnPEntityDeviceID = string.Empty;
		}

		private static List<string> s_phoneDeviceIds = new List<string>();

		private static object s_phoneDeviceLock = new object();

		private static object s_vendorLock = new object();

		/// <summary>
		/// Returns null for null input; otherwise a name such as "E:" becomes "E:\" and, being a
		/// drive letter, is swapped for the Win32_Volume DeviceID, or for an empty string if no
		/// volume matches.
		/// </summary>
		internal string getVolumeName(string volumeName)
		{
			if (volumeName == null)
			{
				return volumeName;
			}
			string name = volumeName;
			if (volumeName.EndsWith(":"))
			{
				name = volumeName + "\\";
			}
			if (isDriveLetter(name))
			{
				name = getVolumeId(name);
			}
			return name;
		}

		/// <summary>
		/// Only the second character is checked, so "E:" and "E:\foo" both count, while strings
		/// shorter than two characters do not.
		/// </summary>
		internal static bool isDriveLetter(string val)
		{
			if (val != null && val.Length >= 2)
			{
				return val[1] == ':';
			}
			return false;
		}

		/// <summary>
		/// Example: "USB\VID_1234&amp;PID_5678\SN01" yields vid "1234", pid "5678" and serial
		/// "SN01". The vid is written before the PID part is checked, so a false return can still
		/// leave vid changed.
		/// </summary>
		internal static bool parseUSBDeviceId(string pnpEntityDeviceID, ref string vid, ref string pid, ref string serialNumber)
		{
			if (pnpEntityDeviceID.StartsWith("USB"))
			{
				string[] segments = pnpEntityDeviceID.Split('\\');
				if (segments.Length < 3)
				{
					return false;
				}
				string[] ids = segments[1].Split('&');
				if (ids.Length < 2)
				{
					return false;
				}
				if (ids[0].Length == 8 && ids[0].StartsWith("VID_"))
				{
					vid = ids[0].Substring(4, 4);
					if (ids[1].Length == 8 && ids[1].StartsWith("PID_"))
					{
						pid = ids[1].Substring(4, 4);
						serialNumber = segments[2];
						return true;
					}
					return false;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Association references hold the key inside double quotes, so element 1 after splitting
		/// on '"' is the quoted ID, and its doubled backslashes are collapsed to single ones.
		/// </summary>
		internal static DeviceId getDeviceID(ManagementBaseObject win32USBControllerDevice)
		{
			DeviceId deviceId = new DeviceId();
			string[] antecedent = win32USBControllerDevice.GetPropertyValue("Antecedent").ToString().Split('"');
			string[] dependent = win32USBControllerDevice.GetPropertyValue("Dependent").ToString().Split('"');
			if (antecedent.Length >= 2 && dependent.Length >= 2)
			{
				deviceId.USBControllerDeviceID = antecedent[1].Replace("\\\\", "\\");
				deviceId.PnPEntityDeviceID = dependent[1].Replace("\\\\", "\\");
			}
			return deviceId;
		}

		/// <summary>
		/// The instance part is the last backslash segment cut at its first '&amp;', e.g.
		/// "USBSTOR\DISK&amp;VEN_X\ABC123&amp;0" gives "ABC123". The serial is searched first and
		/// the instance part second, each as a substring of a "USB\" DeviceID.
		/// </summary>
		internal static ManagementObject findUsbPnPEntity(string deviceId, string serial)
		{
			ManagementObject result = null;
			string instanceId = null;
			string[] segments = deviceId.Split('\\');
			if (segments.Length > 0)
			{
				instanceId = segments[segments.Length - 1];
				string[] parts = instanceId.Split('&');
				if (parts.Length > 1)
				{
					instanceId = parts[0];
				}
			}
			foreach (string value in new[] { serial, instanceId })
			{
				if (!string.IsNullOrEmpty(value))
				{
					ManagementObjectCollection entities = ManagementHelpers.Query($"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE \"USB\\\\%{ManagementHelpers.EscapeWmiString(value)}%\"");
					if (ManagementHelpers.HasResults(entities))
					{
						result = ManagementHelpers.FirstObject(entities);
						if (result != null)
						{
							break;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// When the dependent ID already starts with "USB\", the entity found by that exact ID is
		/// returned; otherwise a USB entity sharing its instance part is searched for.
		/// </summary>
		internal static ManagementObject findUsbPnPEntity(ManagementBaseObject win32USBControllerDevice)
		{
			DeviceId deviceID = getDeviceID(win32USBControllerDevice);
			if (deviceID == null)
			{
				return null;
			}
			ManagementObject entity = pnpEntity(deviceID.PnPEntityDeviceID);
			if (deviceID.PnPEntityDeviceID.StartsWith("USB\\"))
			{
				return entity;
			}
			return findUsbPnPEntity(deviceID.PnPEntityDeviceID, string.Empty);
		}

		/// <summary>
		/// Returns false only when no entity matches the ID; once found, Enable is invoked and true
		/// is returned whatever the method reports.
		/// </summary>
		internal static bool EnableDevice(string deviceId)
		{
			ManagementObject device = pnpEntity(deviceId);
			if (device == null)
			{
				return false;
			}
			ManagementBaseObject inParams = device.GetMethodParameters("Enable");
			InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
			device.InvokeMethod("Enable", inParams, options);
			return true;
		}

		/// <summary>
		/// Appends "\" to a bare "E:" because Win32_Volume names end with a backslash; returns an
		/// empty string for null or when no volume matches.
		/// </summary>
		internal static string getVolumeId(string mountPointName)
		{
			if (mountPointName == null)
			{
				return string.Empty;
			}
			if (mountPointName.EndsWith(":"))
			{
				mountPointName += "\\";
			}
			ManagementObject volume = ManagementHelpers.FirstObject(ManagementHelpers.Query($"SELECT * FROM Win32_Volume WHERE Name='{ManagementHelpers.EscapeWmiString(mountPointName)}'"));
			if (volume != null)
			{
				return ManagementHelpers.GetStringProperty(volume, "DeviceID");
			}
			return string.Empty;
		}

		internal static bool isMobileDevice(string pnpDeviceId)
		{
			return false;
		}

		/// <summary>
		/// Returns null when neither the serial nor the instance part matches a USB entity.
		/// </summary>
		internal static UsbDeviceProperties GetUSBSTORControllerProperties(string pnpEntityDeviceId, string serial)
		{
			ManagementObject entity = findUsbPnPEntity(pnpEntityDeviceId, serial);
			if (entity == null)
			{
				return null;
			}
			UsbDeviceProperties usbDeviceProperties = new UsbDeviceProperties();
			usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(entity, "DeviceID");
			usbDeviceProperties.PNPDeviceID = ManagementHelpers.GetStringProperty(entity, "PNPDeviceID");
			usbDeviceProperties.Product = ManagementHelpers.GetStringProperty(entity, "Name");
			usbDeviceProperties.Vendor = ManagementHelpers.GetStringProperty(entity, "Manufacturer");
			return usbDeviceProperties;
		}

		/// <summary>
		/// Follows Win32_SCSIControllerDevice from the entity to its controller and reports the
		/// controller's own IDs, name and manufacturer.
		/// </summary>
		internal static UsbDeviceProperties GetSCSIControllerProperties(string pnpEntityDeviceId)
		{
			ManagementObjectCollection controllers = ManagementHelpers.Query($"ASSOCIATORS OF {{Win32_PnPEntity.DeviceID=\"{ManagementHelpers.EscapeWmiString(pnpEntityDeviceId)}\"}} WHERE AssocClass=Win32_SCSIControllerDevice");
			if (!ManagementHelpers.HasResults(controllers))
			{
				return null;
			}
			ManagementObject controller = ManagementHelpers.FirstObject(controllers);
			if (controller == null)
			{
				return null;
			}
			UsbDeviceProperties usbDeviceProperties = new UsbDeviceProperties();
			usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(controller, "DeviceID");
			usbDeviceProperties.PNPDeviceID = ManagementHelpers.GetStringProperty(controller, "PNPDeviceID");
			usbDeviceProperties.Product = ManagementHelpers.GetStringProperty(controller, "Name");
			usbDeviceProperties.Vendor = ManagementHelpers.GetStringProperty(controller, "Manufacturer");
			return usbDeviceProperties;
		}

		/// <summary>
		/// Reports the first partition under the logical disk, using its Caption as product and its
		/// Description as vendor; no PNPDeviceID is set.
		/// </summary>
		internal static UsbDeviceProperties GetPartitionProperties(string volumeName)
		{
			ManagementObjectCollection partitions = ManagementHelpers.Query($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID=\"{ManagementHelpers.EscapeWmiString(volumeName)}\"}} WHERE AssocClass=Win32_LogicalDiskToPartition");
			if (!ManagementHelpers.HasResults(partitions))
			{
				return null;
			}
			UsbDeviceProperties usbDeviceProperties = null;
			ManagementObject partition = ManagementHelpers.FirstObject(partitions);
			if (partition != null)
			{
				usbDeviceProperties = new UsbDeviceProperties();
				usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(partition, "DeviceID");
				usbDeviceProperties.Product = ManagementHelpers.GetStringProperty(partition, "Caption");
				usbDeviceProperties.Vendor = ManagementHelpers.GetStringProperty(partition, "Description");
			}
			return usbDeviceProperties;
		}

		/// <summary>
		/// The normalized name is used for the query, but the label is read with the name as passed
		/// in.
		/// </summary>
		internal static UsbDeviceProperties GetVolumeProperties(string volumeName)
		{
			string name = volumeName;
			if (volumeName.EndsWith(":"))
			{
				name = volumeName + "\\";
			}
			ManagementObjectCollection volumes = ManagementHelpers.Query($"SELECT * FROM Win32_Volume WHERE Name='{ManagementHelpers.EscapeWmiString(name)}'");
			if (!ManagementHelpers.HasResults(volumes))
			{
				return null;
			}
			UsbDeviceProperties usbDeviceProperties = null;
			ManagementObject volume = ManagementHelpers.FirstObject(volumes);
			if (volume != null)
			{
				usbDeviceProperties = new UsbDeviceProperties();
				usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(volume, "DeviceID");
				usbDeviceProperties.SerialNumber = ManagementHelpers.GetStringProperty(volume, "SerialNumber");
				usbDeviceProperties.Product = ManagementHelpers.GetVolumeLabel(volumeName);
				// A drive letter is set only when the name looks like "E:\". The check uses the
				// normalized name, but the letter is read from the raw name.
				if (name.Length > 2 && name[1] == ':')
				{
					usbDeviceProperties.DriveLetter = volumeName[0];
				}
			}
			return usbDeviceProperties;
		}

		/// <summary>
		/// A drive number of -1 means the physical drive could not be resolved, so the disk is
		/// found through the logical disk "E:" instead and the flag passed on records that route;
		/// otherwise drive 1, for example, is looked up as \\.\PhysicalDrive1.
		/// </summary>
		internal static UsbDeviceProperties GetDiskProperties(char driveLetter)
		{
			int driveNumber = ManagementHelpers.GetPhysicalDriveNumber(driveLetter);
			bool throughLogicalDisk = false;
			ManagementObject disk = null;
			if (driveNumber == -1)
			{
				disk = ManagementHelpers.FindDiskDriveByLogicalDisk(driveLetter + ":");
				if (disk == null)
				{
					return null;
				}
				throughLogicalDisk = true;
			}
			if (disk == null)
			{
				disk = ManagementHelpers.FindDiskDrive($"\\\\.\\PhysicalDrive{driveNumber}");
				if (disk == null)
				{
					return null;
				}
			}
			return ManagementHelpers.CreateDiskProperties(disk, throughLogicalDisk);
		}

		internal static UsbDeviceProperties GetDiskProperties(string partitionDeviceId)
		{
			ManagementObjectCollection disks = ManagementHelpers.Query($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID=\"{ManagementHelpers.EscapeWmiString(partitionDeviceId)}\"}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
			if (!ManagementHelpers.HasResults(disks))
			{
				return null;
			}
			return ManagementHelpers.CreateDiskProperties(ManagementHelpers.FirstObject(disks), false);
		}

		/// <summary>
		/// Prefers the first HardwareID entry and falls back to DeviceID when that array is missing
		/// or empty.
		/// </summary>
		internal static string GetControllerDeviceID(ManagementBaseObject mbo)
		{
			string[] hardwareIds = ManagementHelpers.GetStringArrayProperty(mbo, "HardwareID");
			if (hardwareIds != null && hardwareIds.Length > 0)
			{
				return hardwareIds[0];
			}
			return ManagementHelpers.GetStringProperty(mbo, "DeviceID");
		}

		internal static string GetInstanceID(ManagementBaseObject mbo)
		{
			return ManagementHelpers.GetStringProperty(mbo, "DeviceID");
		}

		private USBUtilities()
		{
		}
	}
}
