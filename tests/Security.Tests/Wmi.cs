using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Tests that point the WMI stand-in at their own repository run one at a time: the path is
	/// process-wide.
	/// </summary>
	[CollectionDefinition("wmi", DisableParallelization = true)]
	public class WmiCollection
	{
	}

	internal static class Wmi
	{
		/// <summary>Writes a root\cimv2 repository and points the stand-in at it.</summary>
		internal static string Use(string instances, string path = null)
		{
			path = path ?? Path.Combine(Tool.TempDir(), "repository.xml");
			File.WriteAllText(path, "<repository><namespace name='root\\cimv2'>" + instances + "</namespace></repository>");
			Environment.SetEnvironmentVariable("WMI_REPOSITORY", path);
			return path;
		}

		internal static string Ref(string cls, string key, string value) =>
			$@"\\HOST\root\cimv2:{cls}.{key}=""{value.Replace(@"\", @"\\")}""";

		/// <summary>
		/// A USB stick: its USB device, USBSTOR disk, disk drive, partition, logical disk and volume,
		/// linked as Windows links them. diskIndex null leaves the partition without DiskIndex.
		/// </summary>
		internal static string Stick(char letter, int disk, string serial, int? diskIndex = 1) =>
			$@"<Win32_PnPEntity><DeviceID key='true'>USB\VID_0781&amp;PID_5581\{serial}</DeviceID><Name>USB Mass Storage Device</Name><Manufacturer>SanDisk</Manufacturer></Win32_PnPEntity>
<Win32_PnPEntity><DeviceID key='true'>USBSTOR\DISK&amp;VEN_SANDISK\{serial}&amp;0</DeviceID></Win32_PnPEntity>"
			+ Disk(letter, disk, $@"USBSTOR\DISK&amp;VEN_SANDISK\{serial}&amp;0", diskIndex);

		internal static string Disk(char letter, int disk, string pnpDeviceId, int? diskIndex = 1) =>
			$@"<Win32_DiskDrive><DeviceID key='true'>\\.\PHYSICALDRIVE{disk}</DeviceID><Model>Disk {disk}</Model><PNPDeviceID>{pnpDeviceId}</PNPDeviceID><SerialNumber> S{disk} </SerialNumber></Win32_DiskDrive>
<Win32_DiskPartition><DeviceID key='true'>Disk #{disk}, Partition #0</DeviceID>{(diskIndex == null ? "" : $"<DiskIndex type='uint32'>{disk}</DiskIndex>")}<Caption>Partition {disk}</Caption></Win32_DiskPartition>
<Win32_LogicalDisk><DeviceID key='true'>{letter}:</DeviceID></Win32_LogicalDisk>
<Win32_Volume><DeviceID key='true'>\\?\Volume{{{disk}}}\</DeviceID><Name>{letter}:\</Name><DriveLetter>{letter}:</DriveLetter><Label>L{disk}</Label><SerialNumber type='uint32'>{disk}</SerialNumber></Win32_Volume>
<Win32_DiskDriveToDiskPartition><Antecedent type='ref'>{Ref("Win32_DiskDrive", "DeviceID", $@"\\.\PHYSICALDRIVE{disk}")}</Antecedent><Dependent type='ref'>{Ref("Win32_DiskPartition", "DeviceID", $"Disk #{disk}, Partition #0")}</Dependent></Win32_DiskDriveToDiskPartition>
<Win32_LogicalDiskToPartition><Antecedent type='ref'>{Ref("Win32_DiskPartition", "DeviceID", $"Disk #{disk}, Partition #0")}</Antecedent><Dependent type='ref'>{Ref("Win32_LogicalDisk", "DeviceID", letter + ":")}</Dependent></Win32_LogicalDiskToPartition>";
	}
}
