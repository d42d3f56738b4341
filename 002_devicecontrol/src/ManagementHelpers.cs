using System;
using System.Management;
using UsbDeviceProperties = epdlp.devicecontrol.events.IUsbEventWatcher.UsbDeviceEventArgs.UsbDeviceProperties;

/// <summary>
/// WMI lookups shared by the device-control classes. Query results come from, and are stored in,
/// one ManagementQueryCache, which owns them: callers must not dispose them.
/// </summary>
internal static class ManagementHelpers
{
    private static readonly ManagementQueryCache s_queryCache = new ManagementQueryCache();

    internal static ManagementObjectCollection Query(string query)
    {
        ManagementObjectCollection result = s_queryCache.Get(query);
        if (result == null)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                result = searcher.Get();
            }
            s_queryCache.Add(query, result);
        }
        return result;
    }

    /// <summary>
    /// Escapes a value for a quoted WQL string literal.
    /// </summary>
    internal static string EscapeWmiString(string value)
    {
        return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
    }

    internal static bool HasResults(ManagementObjectCollection collection)
    {
        return collection != null && collection.Count > 0;
    }

    internal static ManagementObject FirstObject(ManagementObjectCollection collection)
    {
        if (collection == null)
        {
            return null;
        }
        foreach (ManagementBaseObject obj in collection)
        {
            return obj as ManagementObject;
        }
        return null;
    }

    /// <summary>
    /// The property as text; null when the object lacks it or it is null.
    /// </summary>
    internal static string GetStringProperty(ManagementBaseObject mbo, string name)
    {
        try
        {
            return mbo?.GetPropertyValue(name)?.ToString();
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    internal static string[] GetStringArrayProperty(ManagementBaseObject mbo, string name)
    {
        try
        {
            return mbo?.GetPropertyValue(name) as string[];
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>
    /// The label of the volume mounted at the name ("E:" or "E:\").
    /// </summary>
    internal static string GetVolumeLabel(string volumeName)
    {
        string name = volumeName.EndsWith(":") ? volumeName + "\\" : volumeName;
        return GetStringProperty(FirstObject(Query($"SELECT * FROM Win32_Volume WHERE Name='{EscapeWmiString(name)}'")), "Label");
    }

    /// <summary>
    /// The number N of the \\.\PhysicalDriveN that holds the drive letter's partition, or -1 when
    /// none is found.
    /// </summary>
    internal static int GetPhysicalDriveNumber(char driveLetter)
    {
        ManagementObject partition = FirstObject(Query(
            $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID=\"{driveLetter}:\"}} WHERE AssocClass=Win32_LogicalDiskToPartition"));
        string index = GetStringProperty(partition, "DiskIndex");
        return int.TryParse(index, out int number) ? number : -1;
    }

    /// <summary>
    /// Logical disk ("E:") → its partition → the disk drive that holds it; null when a link is
    /// missing.
    /// </summary>
    internal static ManagementObject FindDiskDriveByLogicalDisk(string logicalDisk)
    {
        ManagementObject partition = FirstObject(Query(
            $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID=\"{EscapeWmiString(logicalDisk)}\"}} WHERE AssocClass=Win32_LogicalDiskToPartition"));
        string partitionId = GetStringProperty(partition, "DeviceID");
        if (partitionId == null)
        {
            return null;
        }
        return FirstObject(Query(
            $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID=\"{EscapeWmiString(partitionId)}\"}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"));
    }

    /// <summary>
    /// The disk drive by its device path, e.g. \\.\PhysicalDrive1.
    /// </summary>
    internal static ManagementObject FindDiskDrive(string physicalDrivePath)
    {
        return FirstObject(Query($"SELECT * FROM Win32_DiskDrive WHERE DeviceID='{EscapeWmiString(physicalDrivePath)}'"));
    }

    /// <summary>
    /// The disk drive's properties; null for no disk. throughLogicalDisk tells that the disk was
    /// reached through its logical disk rather than its drive number; the properties are read
    /// the same way either way.
    /// </summary>
    internal static UsbDeviceProperties CreateDiskProperties(ManagementBaseObject disk, bool throughLogicalDisk)
    {
        if (disk == null)
        {
            return null;
        }
        UsbDeviceProperties properties = new UsbDeviceProperties();
        properties.DeviceSystemPath = GetStringProperty(disk, "DeviceID");
        properties.PNPDeviceID = GetStringProperty(disk, "PNPDeviceID");
        properties.Product = GetStringProperty(disk, "Model");
        properties.Vendor = GetStringProperty(disk, "Manufacturer");
        properties.SerialNumber = GetStringProperty(disk, "SerialNumber")?.Trim();
        return properties;
    }
}
