using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace epdlp.devicecontrol
{
	internal partial class USBUtilities
	{

		/// <summary>
		/// Pair of device ids taken from one Win32_USBControllerDevice association: the controller
		/// side (Antecedent) and the PnP entity side (Dependent). Both start empty, never null, so
		/// callers can test them without a null check.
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
		/// Turns a drive letter such as "E:" into its volume id. A value that is not a drive letter
		/// is returned unchanged, and null comes back as null.
		/// </summary>
		internal string getVolumeName(string volumeName)
		{
			if (volumeName == null)
			{
				return volumeName;
			}
			string text = volumeName;
			// Win32_Volume names end in a backslash, so "E:" becomes "E:\" before the lookup.
			if (volumeName.EndsWith(":"))
			{
				text = volumeName + "\\";
			}
			if (isDriveLetter(text))
			{
				text = getVolumeId(text);
			}
			return text;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool isDriveLetter(string val)
		{
			if (val != null && val.Length >= 2)
			{
				return val[1] == ':';
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool parseUSBDeviceId(string pnpEntityDeviceID, ref string vid, ref string pid, ref string serialNumber)
		{
			if (pnpEntityDeviceID.StartsWith("USB"))
			{
				string[] array = pnpEntityDeviceID.Split(new char[1]
				{
					'\\'
				});
				if (array.Length < 3)
				{
					return false;
				}
				string[] array2 = array[1].Split(new char[1]
				{
					'&'
				});
				if (array2.Length < 2)
				{
					return false;
				}
				if (array2[0].Length == 8 && array2[0].StartsWith("VID_"))
				{
					string text = array2[0];
					vid = text.Substring(4, 4);
					if (array2[1].Length == 8 && array2[1].StartsWith("PID_"))
					{
						string text2 = array2[1];
						pid = text2.Substring(4, 4);
						serialNumber = array[2];
						return true;
					}
					return false;
				}
				return false;
			}
			return false;
		}

		internal static DeviceId getDeviceID(ManagementBaseObject win32USBControllerDevice)
		{
			DeviceId deviceId = new DeviceId();
			string[] array = win32USBControllerDevice.GetPropertyValue("Antecedent").ToString().Split(new char[1]
			{
				'"'
			});
			string[] array2 = win32USBControllerDevice.GetPropertyValue("Dependent").ToString().Split(new char[1]
			{
				'"'
			});
			if (array.Length >= 2 && array2.Length >= 2)
			{
				object value = array.GetValue(1);
				object value2 = array2.GetValue(1);
				if (value as string != (string)null && value2 as string != (string)null)
				{
					string text = (string)value;
					deviceId.USBControllerDeviceID = text;
					deviceId.USBControllerDeviceID = deviceId.USBControllerDeviceID.Replace("\\\\", "\\");
					string text2 = (string)value2;
					deviceId.PnPEntityDeviceID = text2;
					deviceId.PnPEntityDeviceID = deviceId.PnPEntityDeviceID.Replace("\\\\", "\\");
					return deviceId;
				}
				return deviceId;
			}
			return deviceId;
		}

		internal static ManagementObject findUsbPnPEntity(string deviceId, string serial)
		{
			ManagementObject result = null;
			string text = null;
			string[] array = deviceId.Split(new char[1]
			{
				'\\'
			});
			if (array != null)
			{
				int num = array.Length;
				if (num > 0)
				{
					text = array[num - 1];
					string[] array2 = text.Split(new char[1]
					{
						'&'
					});
					if (array2 != null && array2.Length > 1)
					{
						text = array2[0];
					}
				}
			}
			string[] array3 = new string[2]
			{
				serial,
				text
			};
			for (int i = 0; i < array3.Length; i = i + 1)
			{
				string value = array3[i];
				if (!string.IsNullOrEmpty(value))
				{
					// LIKE with '%' on both sides matches the value anywhere after "USB\", so more
					// than one entity can match. Only the first is used.
					ManagementObjectCollection value2 = ManagementHelpers.Query($"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE \"USB\\\\%{ManagementHelpers.EscapeWmiString(value)}%\"");
					if (ManagementHelpers.HasResults(value2))
					{
						result = ManagementHelpers.FirstObject(value2);
						if (result != null)
						{
							break;
						}
					}
				}
			}
			return result;
		}

		internal static ManagementObject findUsbPnPEntity(ManagementBaseObject win32USBControllerDevice)
		{
			DeviceId deviceID = getDeviceID(win32USBControllerDevice);
			if (deviceID == null)
			{
				return null;
			}
			ManagementObject val = pnpEntity(deviceID.PnPEntityDeviceID);
			// When the dependent entity is already a USB entity it is used directly. Otherwise a
			// USB parent is searched for through its instance segment.
			if (deviceID.PnPEntityDeviceID.StartsWith("USB\\"))
			{
				return val;
			}
			return findUsbPnPEntity(deviceID.PnPEntityDeviceID, string.Empty);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool EnableDevice(string deviceId)
		{
			ManagementObject val = pnpEntity(deviceId);
			if (val == null)
			{
				return false;
			}
			ManagementBaseObject val2 = val.GetMethodParameters("Enable");
			// TimeSpan.MaxValue lets the Enable call wait with no timeout. The method returns true
			// once the call is made, whatever the call's own return value is.
			InvokeMethodOptions val3 = new InvokeMethodOptions(null, TimeSpan.MaxValue);
			val.InvokeMethod("Enable", val2, val3);
			return true;
		}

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
			ManagementObject val;
			string text = ManagementHelpers.EscapeWmiString(mountPointName);
			ManagementObjectCollection val2 = ManagementHelpers.Query($"SELECT * FROM Win32_Volume WHERE Name='{text}'");
			val = ManagementHelpers.FirstObject(val2);
			if (val != null)
			{
				return ManagementHelpers.GetStringProperty(val, "DeviceID");
			}
			return string.Empty;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool isMobileDevice(string pnpDeviceId)
		{
			return false;
		}

		internal static epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties GetUSBSTORControllerProperties(string pnpEntityDeviceId, string serial)
		{
			ManagementObject val = findUsbPnPEntity(pnpEntityDeviceId, serial);
			if (val == null)
			{
				return null;
			}
			epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties usbDeviceProperties = new epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties();
			usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(val, "DeviceID");
			usbDeviceProperties.PNPDeviceID = ManagementHelpers.GetStringProperty(val, "PNPDeviceID");
			usbDeviceProperties.Product = ManagementHelpers.GetStringProperty(val, "Name");
			usbDeviceProperties.Vendor = ManagementHelpers.GetStringProperty(val, "Manufacturer");
			return usbDeviceProperties;
		}

		internal static epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties GetSCSIControllerProperties(string pnpEntityDeviceId)
		{
			// ASSOCIATORS OF query that moves from the PnP entity to its SCSI controller through
			// Win32_SCSIControllerDevice.
			ManagementObjectCollection val = ManagementHelpers.Query($"ASSOCIATORS OF {{Win32_PnPEntity.DeviceID=\"{ManagementHelpers.EscapeWmiString(pnpEntityDeviceId)}\"}} WHERE AssocClass=Win32_SCSIControllerDevice");
			if (!ManagementHelpers.HasResults(val))
			{
				return null;
			}
			ManagementObject val2 = ManagementHelpers.FirstObject(val);
			if (val2 == null)
			{
				return null;
			}
			epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties usbDeviceProperties = new epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties();
			usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(val2, "DeviceID");
			usbDeviceProperties.PNPDeviceID = ManagementHelpers.GetStringProperty(val2, "PNPDeviceID");
			usbDeviceProperties.Product = ManagementHelpers.GetStringProperty(val2, "Name");
			usbDeviceProperties.Vendor = ManagementHelpers.GetStringProperty(val2, "Manufacturer");
			return usbDeviceProperties;
		}

		internal static epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties GetPartitionProperties(string volumeName)
		{
			ManagementObjectCollection val = ManagementHelpers.Query($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID=\"{ManagementHelpers.EscapeWmiString(volumeName)}\"}} WHERE AssocClass=Win32_LogicalDiskToPartition");
			if (!ManagementHelpers.HasResults(val))
			{
				return null;
			}
			epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties usbDeviceProperties = null;
			ManagementObject val2 = ManagementHelpers.FirstObject(val);
			if (val2 != null)
			{
				usbDeviceProperties = new epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties();
				usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(val2, "DeviceID");
				usbDeviceProperties.Product = ManagementHelpers.GetStringProperty(val2, "Caption");
				usbDeviceProperties.Vendor = ManagementHelpers.GetStringProperty(val2, "Description");
			}
			return usbDeviceProperties;
		}

		internal static epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties GetVolumeProperties(string volumeName)
		{
			string text = volumeName;
			if (volumeName.EndsWith(":"))
			{
				text = volumeName + "\\";
			}
			ManagementObject val;
			string text2 = ManagementHelpers.EscapeWmiString(text);
			ManagementObjectCollection val2 = ManagementHelpers.Query($"SELECT * FROM Win32_Volume WHERE Name='{text2}'");
			if (!ManagementHelpers.HasResults(val2))
			{
				return null;
			}
			epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties usbDeviceProperties = null;
			val = ManagementHelpers.FirstObject(val2);
			if (val != null)
			{
				usbDeviceProperties = new epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties();
				// This value is overwritten right away by the volume's DeviceID.
				usbDeviceProperties.DeviceSystemPath = volumeName;
				usbDeviceProperties.DeviceSystemPath = ManagementHelpers.GetStringProperty(val, "DeviceID");
				usbDeviceProperties.SerialNumber = ManagementHelpers.GetStringProperty(val, "SerialNumber");
				usbDeviceProperties.Product = ManagementHelpers.GetVolumeLabel(volumeName);
				// A drive letter is set only when the name looks like "E:\". The check uses the
				// normalized text, but the letter is read from the raw name.
				if (text.Length > 2 && text[1] == ':')
				{
					usbDeviceProperties.DriveLetter = volumeName[0];
				}
			}
			return usbDeviceProperties;
		}

		internal static epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties GetDiskProperties([MarshalAs(UnmanagedType.U2)] char driveLetter)
		{
			ManagementObject val;
			string text;
			// A result of -1 means no physical drive number was found. In that case the disk is
			// looked up through the logical disk "E:" instead, and the flag passed to
			// CreateDiskProperties records that.
			int num = ManagementHelpers.GetPhysicalDriveNumber(driveLetter);
			bool flag = false;
			val = null;
			if (num == -1)
			{
				text = new string(driveLetter, 1);
				text += ":";
				val = ManagementHelpers.FindDiskDriveByLogicalDisk(text);
				if (val == null)
				{
					return null;
				}
				flag = true;
			}
			if (val == null)
			{
				val = ManagementHelpers.FindDiskDrive($"\\\\.\\PhysicalDrive{num}");
				if (val == null)
				{
					return null;
				}
			}
			return ManagementHelpers.CreateDiskProperties(val, flag);
		}

		internal static epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties GetDiskProperties(string partitionDeviceId)
		{
			ManagementObjectCollection val = ManagementHelpers.Query($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID=\"{ManagementHelpers.EscapeWmiString(partitionDeviceId)}\"}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
			if (!ManagementHelpers.HasResults(val))
			{
				return null;
			}
			return ManagementHelpers.CreateDiskProperties(ManagementHelpers.FirstObject(val), false);
		}

		internal static string GetControllerDeviceID(ManagementBaseObject mbo)
		{
			// The first HardwareID is preferred. DeviceID is used only when that array is missing
			// or empty.
			string[] array = ManagementHelpers.GetStringArrayProperty(mbo, "HardwareID");
			if (array != null && array.Length > 0)
			{
				return array[0];
			}
			return ManagementHelpers.GetStringProperty(mbo, "DeviceID");
		}

		internal static string GetInstanceID(ManagementBaseObject mbo)
		{
			return ManagementHelpers.GetStringProperty(mbo, "DeviceID");
		}

		/// <summary>
		/// Private constructor; the members used here are static.
		/// </summary>
		private USBUtilities()
		{
		}
	}
}
