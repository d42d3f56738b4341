/*
 * Starts a UsbEventWatcher over a repository that the test rewrites, then polls by volume name. It
 * checks that a USB stick appears and goes, that a SCSI disk never appears, and that nothing new
 * is seen after Stop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using epdlp.devicecontrol.events;
using Xunit;

namespace Security.Tests
{
	[Collection("wmi")]
	public class UsbEventWatcherTests
	{
		private static IUsbEventWatcher.UsbDeviceEventArgs WaitFor(UsbEventWatcher watcher, string volume, bool present)
		{
			var clock = Stopwatch.StartNew();
			IUsbEventWatcher.UsbDeviceEventArgs device;
			// Polls every 200 ms until the lookup's presence matches, giving up after 15 s; the
			// last lookup is returned either way, null when absent.
			while (((device = watcher.FindDeviceFromVolumeName(volume)) != null) != present && clock.Elapsed.TotalSeconds < 15)
			{
				Thread.Sleep(200);
			}

			return device;
		}

		[Fact]
		public void TracksUsbSticksByVolumeUntilStopped()
		{
			string repository = Wmi.Use("");
			using (var watcher = new UsbEventWatcher())
			{
				watcher.Start();
				// A second Start is expected to do no harm.
				watcher.Start();
				// An NVMe disk behind a SCSI controller rather than USB, so J: should never be
				// tracked.
				string nvme = @"SCSI\DISK&amp;VEN_NVME\4&amp;1&amp;0";
				Wmi.Use(Wmi.Stick('H', 3, "AA00112233") + Wmi.Disk('J', 4, nvme) + $@"
<Win32_PnPEntity><DeviceID key='true'>{nvme}</DeviceID></Win32_PnPEntity>
<Win32_SCSIController><DeviceID key='true'>PCI\VEN_144D&amp;DEV_A808\4&amp;1</DeviceID></Win32_SCSIController>
<Win32_SCSIControllerDevice><Antecedent type='ref'>{Wmi.Ref("Win32_SCSIController", "DeviceID", @"PCI\VEN_144D&amp;DEV_A808\4&amp;1")}</Antecedent><Dependent type='ref'>{Wmi.Ref("Win32_PnPEntity", "DeviceID", nvme)}</Dependent></Win32_SCSIControllerDevice>", repository);

				IUsbEventWatcher.UsbDeviceEventArgs stick = WaitFor(watcher, @"H:\", true);
				Assert.NotNull(stick);
				Assert.Equal((@"USB\VID_0781&PID_5581\AA00112233", "AA00112233", "SanDisk"),
					(stick.Device.DeviceSystemPath, stick.Device.SerialNumber, stick.Device.Vendor));
				Assert.Equal(new[] { @"H:\" }, stick.MountedDirectoryPaths);
				// Gives the watcher time to pick up J: if it were going to, before asserting it
				// didn't.
				Thread.Sleep(1500);
				Assert.Null(watcher.FindDeviceFromVolumeName(@"J:\"));

				// The stick's USB device goes.
				Wmi.Use(Wmi.Disk('H', 3, @"USBSTOR\DISK&amp;VEN_SANDISK\AA00112233&amp;0"), repository);
				Assert.Null(WaitFor(watcher, @"H:\", false));

				watcher.Stop();
				Wmi.Use(Wmi.Stick('K', 5, "BB00112233"), repository);
				// After Stop, K: stays unknown even after 2.5 s.
				Thread.Sleep(2500);
				Assert.Null(watcher.FindDeviceFromVolumeName(@"K:\"));
			}
		}
	}
}
