using System.Management;

namespace epdlp.devicecontrol
{
	internal partial class USBUtilities
	{
		/// <summary>
		/// The Win32_PnPEntity whose DeviceID is the given id, or null.
		/// </summary>
		internal static ManagementObject pnpEntity(string deviceId)
		{
			return ManagementHelpers.FirstObject(ManagementHelpers.Query(
				$"SELECT * FROM Win32_PnPEntity WHERE DeviceID='{ManagementHelpers.EscapeWmiString(deviceId)}'"));
		}
	}
}
