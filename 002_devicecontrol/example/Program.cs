using System;
using System.Threading;
using epdlp.devicecontrol;
using epdlp.devicecontrol.events;
using Properties = epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties;

/// <summary>
/// Plays the device-control service that calls the library:
///   devicecontrol-example E: [device-id-to-enable]   looks up the drive and the USB device behind it
///   devicecontrol-example watch E:                    waits until a USB stick is mounted at E:\
/// </summary>
internal static class Program
{
    private static void Print(string what, Properties p)
    {
        Console.WriteLine(p == null
            ? $"{what}: none"
            : $"{what}: path={p.DeviceSystemPath}, pnp={p.PNPDeviceID}, product={p.Product}, vendor={p.Vendor}, serial={p.SerialNumber}{(p.DriveLetter == default(char) ? "" : ", letter=" + p.DriveLetter)}");
    }

    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "watch")
        {
            // Both "watch E:" and "watch E:\" become "E:\", which is the form the watcher stores
            // mount paths in.
            return Watch(args[1].TrimEnd('\\') + "\\");
        }
        if (args.Length < 1 || !USBUtilities.isDriveLetter(args[0]))
        {
            Console.Error.WriteLine("usage: devicecontrol-example E: [device-id-to-enable] | watch E:");
            return 2;
        }

        // Keeps only the first two characters, so "E:" and "E:\" both give "E:".
        string drive = args[0].Substring(0, 2);
        Console.WriteLine($"volume id: {USBUtilities.getVolumeId(drive)}");
        Print("volume", USBUtilities.GetVolumeProperties(drive));
        Properties partition = USBUtilities.GetPartitionProperties(drive);
        Print("partition", partition);
        Properties disk = USBUtilities.GetDiskProperties(drive[0]);
        Print("disk", disk);

        // With no disk the id is empty. An empty id fails the USBSTOR test and goes to the SCSI
        // lookup.
        string pnp = disk?.PNPDeviceID ?? "";
        Properties controller = pnp.StartsWith("USBSTOR\\")
            ? USBUtilities.GetUSBSTORControllerProperties(pnp, disk.SerialNumber)
            : USBUtilities.GetSCSIControllerProperties(pnp);
        Print(pnp.StartsWith("USBSTOR\\") ? "USBSTOR controller" : "SCSI controller", controller);
        string vid = null, pid = null, serial = null;
        // The VID, PID and serial are printed only when the controller's path parses as a USB
        // device ID.
        if (controller != null && USBUtilities.parseUSBDeviceId(controller.DeviceSystemPath, ref vid, ref pid, ref serial))
        {
            Console.WriteLine($"USB device: VID={vid}, PID={pid}, serial={serial}");
        }
        else
        {
            Console.WriteLine("USB device: none");
        }

        if (args.Length > 1)
        {
            Console.WriteLine($"enable {args[1]}: {USBUtilities.EnableDevice(args[1])}");
        }
        return 0;
    }

    private static int Watch(string mountPath)
    {
        using (UsbEventWatcher watcher = new UsbEventWatcher())
        {
            watcher.Start();
            Console.WriteLine($"Watching; add a USB stick mounted at {mountPath} to the repository file (Ctrl+C to quit).");
            IUsbEventWatcher.UsbDeviceEventArgs device;
            // The watcher's list is filled only by events that arrive after Start. The loop checks
            // it every 500 ms until the path joins a device.
            while ((device = watcher.FindDeviceFromVolumeName(mountPath)) == null)
            {
                Thread.Sleep(500);
            }
            Print($"device at {mountPath}", device.Device);
            watcher.Stop();
        }
        return 0;
    }
}
