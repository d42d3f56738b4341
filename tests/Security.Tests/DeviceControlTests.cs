/*
 * Builds one WMI repository with the Wmi helpers and queries it through USBUtilities and
 * ManagementHelpers. The queries cover volume names, controller, partition and disk properties,
 * device enabling, USB ID parsing and association walking. The constructor writes the fixture
 * before each test, and the last test swaps the repository to show that a cached query result
 * outlives it.
 */
using System;
using System.IO;
using System.Management;
using epdlp.devicecontrol;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Lookups through USBUtilities over one repository. Results are cached per query text for
	/// 45 s, so each test asks about its own drives and devices.
	/// </summary>
	[Collection("wmi")]
	public class DeviceControlTests
	{
		/// <summary>
		/// These IDs carry &amp;amp; because they go into the repository's XML; the lookups below
		/// use a plain &amp;.
		/// </summary>
		private const string UasController = @"USB\VID_04E8&amp;PID_4001\S5T1NS0R";
		private const string UasDisk = @"SCSI\DISK&amp;VEN_SAMSUNG&amp;PROD_T7\7&amp;1&amp;0&amp;000000";
		private readonly string _repository;

		public DeviceControlTests()
		{
			// Adds a UAS controller linked to a SCSI disk, a USB device with a nonzero
			// ConfigManagerErrorCode for EnableDevice, and a USB controller linked to the stick's
			// USB device.
			_repository = Wmi.Use(
				Wmi.Stick('E', 1, "4C5300012312") + Wmi.Disk('G', 2, UasDisk, diskIndex: null) + $@"
<Win32_PnPEntity><DeviceID key='true'>{UasController}</DeviceID><Name>UAS Mass Storage</Name><Manufacturer>Samsung</Manufacturer><HardwareID type='string[]'><v>USB\VID_04E8&amp;PID_4001&amp;REV_0100</v></HardwareID></Win32_PnPEntity>
<Win32_PnPEntity><DeviceID key='true'>{UasDisk}</DeviceID></Win32_PnPEntity>
<Win32_SCSIControllerDevice><Antecedent type='ref'>{Wmi.Ref("Win32_PnPEntity", "DeviceID", UasController)}</Antecedent><Dependent type='ref'>{Wmi.Ref("Win32_PnPEntity", "DeviceID", UasDisk)}</Dependent></Win32_SCSIControllerDevice>
<Win32_PnPEntity><DeviceID key='true'>USB\VID_046D&amp;PID_C52B\6&amp;2A9E2F7</DeviceID><ConfigManagerErrorCode type='uint32'>22</ConfigManagerErrorCode></Win32_PnPEntity>
<Win32_USBController><DeviceID key='true'>PCI\VEN_8086&amp;DEV_A36D\3&amp;1</DeviceID></Win32_USBController>
<Win32_USBControllerDevice><Antecedent type='ref'>{Wmi.Ref("Win32_USBController", "DeviceID", @"PCI\VEN_8086&amp;DEV_A36D\3&amp;1")}</Antecedent><Dependent type='ref'>{Wmi.Ref("Win32_PnPEntity", "DeviceID", @"USB\VID_0781&amp;PID_5581\4C5300012312")}</Dependent></Win32_USBControllerDevice>");
		}

		[Fact]
		public void VolumeNameAndIdComeFromTheVolume()
		{
			// The constructor isn't public, so Activator is told to accept a nonpublic one;
			// getVolumeName is an instance method.
			var utilities = (USBUtilities)Activator.CreateInstance(typeof(USBUtilities), true);
			Assert.Equal(@"\\?\Volume{1}\", utilities.getVolumeName("E:"));
			Assert.Equal(@"\\?\Volume{1}\", USBUtilities.getVolumeId(@"E:\"));
			// A name already in volume GUID form comes back as given.
			Assert.Equal(@"\\?\Volume{9}\", utilities.getVolumeName(@"\\?\Volume{9}\"));
			// An unknown drive letter yields an empty string, not null.
			Assert.Equal("", USBUtilities.getVolumeId("Z:"));
		}

		[Fact]
		public void ControllerPropertiesComeFromTheUsbDeviceBehindTheDisk()
		{
			// The USBSTOR ID's serial 4C5300012312 leads to the USB device with the same serial,
			// and from it to product and vendor.
			var usbstor = USBUtilities.GetUSBSTORControllerProperties(@"USBSTOR\DISK&VEN_SANDISK\4C5300012312&0", "");
			Assert.Equal(@"USB\VID_0781&PID_5581\4C5300012312", usbstor.DeviceSystemPath);
			Assert.Equal(("USB Mass Storage Device", "SanDisk"), (usbstor.Product, usbstor.Vendor));

			// The SCSI disk reaches its USB controller through Win32_SCSIControllerDevice; a disk
			// with no such link gives null.
			var scsi = USBUtilities.GetSCSIControllerProperties(@"SCSI\DISK&VEN_SAMSUNG&PROD_T7\7&1&0&000000");
			Assert.Equal(@"USB\VID_04E8&PID_4001\S5T1NS0R", scsi.DeviceSystemPath);
			Assert.Equal(("UAS Mass Storage", "Samsung"), (scsi.Product, scsi.Vendor));
			Assert.Null(USBUtilities.GetSCSIControllerProperties(@"SCSI\DISK&VEN_NONE\1"));
		}

		[Fact]
		public void PartitionVolumeAndDiskPropertiesFollowTheLinks()
		{
			var volume = USBUtilities.GetVolumeProperties("E:");
			Assert.Equal((@"\\?\Volume{1}\", "1", "L1", 'E'), (volume.DeviceSystemPath, volume.SerialNumber, volume.Product, volume.DriveLetter));
			var partition = USBUtilities.GetPartitionProperties("E:");
			Assert.Equal(("Disk #1, Partition #0", "Partition 1"), (partition.DeviceSystemPath, partition.Product));

			// E:'s partition has its disk's number; G:'s has none, so its disk is found through
			// the logical disk.
			var byNumber = USBUtilities.GetDiskProperties('E');
			Assert.Equal((@"\\.\PHYSICALDRIVE1", "Disk 1", "S1"), (byNumber.DeviceSystemPath, byNumber.Product, byNumber.SerialNumber));
			Assert.Equal(@"\\.\PHYSICALDRIVE2", USBUtilities.GetDiskProperties('G').DeviceSystemPath);
			// A partition DeviceID string reaches the same disk.
			Assert.Equal(@"\\.\PHYSICALDRIVE2", USBUtilities.GetDiskProperties("Disk #2, Partition #0").DeviceSystemPath);
			Assert.Null(USBUtilities.GetDiskProperties('Y'));
		}

		[Fact]
		public void EnableDeviceEnablesAKnownDevice()
		{
			// On success, code 0 is written back into the repository file, which the next line
			// reads.
			Assert.True(USBUtilities.EnableDevice(@"USB\VID_046D&PID_C52B\6&2A9E2F7"));
			Assert.Contains("<ConfigManagerErrorCode type=\"uint32\">0</ConfigManagerErrorCode>", File.ReadAllText(_repository));
			// An ID with no matching entity returns false.
			Assert.False(USBUtilities.EnableDevice(@"USB\VID_FFFF&PID_FFFF\NONE"));
		}

		[Fact]
		public void UsbDeviceIdsParseIntoVendorProductAndSerial()
		{
			string vid = null, pid = null, serial = null;
			// On success, the ref arguments receive the four-digit VID and PID and the serial
			// segment.
			Assert.True(USBUtilities.parseUSBDeviceId(@"USB\VID_0781&PID_5581\4C53", ref vid, ref pid, ref serial));
			Assert.Equal(("0781", "5581", "4C53"), (vid, pid, serial));
			// Each false case breaks one part: the USB\ prefix, a two-digit VID, PIX in place of
			// PID, a missing serial, and a PCI prefix.
			Assert.False(USBUtilities.parseUSBDeviceId(@"USBSTOR\DISK&VEN_X\1", ref vid, ref pid, ref serial));
			Assert.False(USBUtilities.parseUSBDeviceId(@"USB\VID_07&PID_5581\1", ref vid, ref pid, ref serial));
			Assert.False(USBUtilities.parseUSBDeviceId(@"USB\VID_0781&PIX_5581\1", ref vid, ref pid, ref serial));
			Assert.False(USBUtilities.parseUSBDeviceId(@"USB\VID_0781&PID_5581", ref vid, ref pid, ref serial));
			Assert.False(USBUtilities.parseUSBDeviceId(@"PCI\VID_0781&PID_5581\1", ref vid, ref pid, ref serial));
		}

		[Fact]
		public void DeviceIdsComeFromAssociationsAndHardwareIds()
		{
			ManagementBaseObject link = ManagementHelpers.FirstObject(ManagementHelpers.Query("SELECT * FROM Win32_USBControllerDevice"));
			USBUtilities.DeviceId ids = USBUtilities.getDeviceID(link);
			// The association's Antecedent and Dependent refs give the controller and entity IDs,
			// with plain & in them.
			Assert.Equal((@"PCI\VEN_8086&DEV_A36D\3&1", @"USB\VID_0781&PID_5581\4C5300012312"), (ids.USBControllerDeviceID, ids.PnPEntityDeviceID));
			Assert.Equal(@"USB\VID_0781&PID_5581\4C5300012312", USBUtilities.findUsbPnPEntity(link).GetPropertyValue("DeviceID"));

			// Where the entity has a HardwareID, that value is expected; for the stick's entity,
			// its DeviceID comes back.
			Assert.Equal(@"USB\VID_04E8&PID_4001&REV_0100", USBUtilities.GetControllerDeviceID(USBUtilities.pnpEntity(@"USB\VID_04E8&PID_4001\S5T1NS0R")));
			Assert.Equal(@"USB\VID_0781&PID_5581\4C5300012312", USBUtilities.GetControllerDeviceID(USBUtilities.pnpEntity(@"USB\VID_0781&PID_5581\4C5300012312")));
		}

		[Fact]
		public void ARepeatedQueryIsServedFromTheCache()
		{
			ManagementObjectCollection first = ManagementHelpers.Query("SELECT * FROM Win32_LogicalDisk WHERE DeviceID = 'G:'");
			// Replaces the repository with an empty one.
			Wmi.Use("", _repository);
			// The same text in lower case returns the very same collection, still counting 1, so
			// the cache key ignores case.
			ManagementObjectCollection again = ManagementHelpers.Query("select * from Win32_LogicalDisk where DeviceID = 'G:'");
			Assert.Same(first, again);
			Assert.Equal(1, again.Count);
			// A query not yet cached reads the now empty repository and finds 0.
			Assert.Equal(0, ManagementHelpers.Query("SELECT * FROM Win32_LogicalDisk WHERE DeviceID = 'E:'").Count);
		}
	}
}
