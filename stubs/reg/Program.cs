// Stand-in for Windows' reg.exe (not the product's code), for `reg export KEY FILE` only: writes the
// key, its values and subkeys from Mono's registry as a .reg file (UTF-16 with BOM).
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

internal static class Program
{
	private static int Main(string[] args)
	{
		if (args.Length < 3 || !args[0].Equals("export", StringComparison.OrdinalIgnoreCase))
		{
			Console.Error.WriteLine("ERROR: Invalid syntax. Only `reg export KEY FILE` is supported.");
			return 1;
		}

		int slash = args[1].IndexOf('\\');
		string root = slash < 0 ? args[1] : args[1].Substring(0, slash);
		string path = slash < 0 ? "" : args[1].Substring(slash + 1);
		RegistryKey hive;
		switch (root.ToUpperInvariant())
		{
			case "HKLM":
			case "HKEY_LOCAL_MACHINE":
				hive = Registry.LocalMachine;
				root = "HKEY_LOCAL_MACHINE";
				break;
			case "HKCU":
			case "HKEY_CURRENT_USER":
				hive = Registry.CurrentUser;
				root = "HKEY_CURRENT_USER";
				break;
			// Only these two hives are known here; reg.exe also takes HKCR, HKU and HKCC.
			default:
				Console.Error.WriteLine("ERROR: Invalid key name.");
				return 1;
		}

		using (RegistryKey key = path.Length == 0 ? hive : hive.OpenSubKey(path))
		{
			if (key == null)
			{
				Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
				return 1;
			}

			var text = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
			Export(text, path.Length == 0 ? root : root + "\\" + path, key);
			// An existing file is overwritten without asking, which reg export does only when
			// given /y.
			File.WriteAllText(args[2], text.ToString(), Encoding.Unicode);
		}

		Console.WriteLine("The operation completed successfully.");
		return 0;
	}

	private static void Export(StringBuilder text, string name, RegistryKey key)
	{
		text.Append('[').Append(name).Append("]\r\n");
		foreach (string valueName in key.GetValueNames())
		{
			text.Append(valueName.Length == 0 ? "@" : Quote(valueName)).Append('=')
				.Append(Format(key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
					key.GetValueKind(valueName)))
				.Append("\r\n");
		}

		text.Append("\r\n");
		foreach (string subName in key.GetSubKeyNames())
		{
			using (RegistryKey sub = key.OpenSubKey(subName))
			{
				Export(text, name + "\\" + subName, sub);
			}
		}
	}

	private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

	private static string Format(object value, RegistryValueKind kind)
	{
		switch (kind)
		{
			case RegistryValueKind.String:
				return Quote((string)value);
			case RegistryValueKind.DWord:
				return "dword:" + unchecked((uint)(int)value).ToString("x8");
			case RegistryValueKind.QWord:
				return "hex(b):" + Hex(BitConverter.GetBytes((long)value));
			case RegistryValueKind.ExpandString:
				return "hex(2):" + Hex(Encoding.Unicode.GetBytes((string)value + "\0"));
			case RegistryValueKind.MultiString:
				return "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])value).Select(s => s + "\0")) + "\0"));
			default:
				return "hex:" + Hex(value as byte[] ?? new byte[0]);
		}
	}

	/// <summary>
	/// All bytes go on one line, where reg export breaks long hex lists over lines ending in a
	/// backslash.
	/// </summary>
	private static string Hex(byte[] bytes) => string.Join(",", bytes.Select(b => b.ToString("x2")));
}
