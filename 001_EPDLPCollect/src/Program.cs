/*
 * Gathers diagnostic data from the local Windows machine and packs it into a single zip archive,
 * or sets crash-dump registry values, depending on the first command-line argument. Main first
 * checks for administrator rights and may relaunch itself elevated, and parseArgs then picks one
 * action to run. The collect path fills a dictionary that maps each archive entry name to its
 * bytes. The entries are WMI class dumps, text reports written through a shared writer helper,
 * registry exports, filter-manager output, exported event logs and a diagnostic zip.
 * ZipDataToArchive then writes the archive, and the output folder is opened. The WMI helpers each
 * open their own local CimSession and build WQL strings, escaping values through EscapeWql.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Management.Infrastructure;
using Microsoft.Win32;
using epdlp_collect;

namespace EPDLPCollect
{
	internal class Program
	{
		/// <summary>
		/// Each class here is enumerated in full under root\cimv2, and each one becomes a single
		/// text entry named after the class.
		/// </summary>
		private static readonly string[] CIMv2WMIClasses = {
			"Win32_ComputerSystem",
			"Win32_OperatingSystem",
			"Win32_Service",
			"Win32_UserAccount",
			"Win32_DiskDrive",
			"Win32_MappedLogicalDisk",
			"Win32_CDRomDrive",
			"Win32_Volume",
			"Win32_Printer",
			"Win32_PrinterConfiguration",
			"Win32_PnPEntity",
			"Win32_USBController",
			"Win32_SCSIController",
		};

		/// <summary>
		/// These classes are queried in the root\SecurityCenter2 namespace instead of cimv2.
		/// </summary>
		private static readonly string[] SecurityCenter2WMIClasses = {
			"AntivirusProduct",
		};

		/// <summary>
		/// EnumerateModulesInCommonShells matches rooted entries against ExecutablePath and bare
		/// names against the process Name.
		/// </summary>
		private static readonly string[] CommonShells = {
			@"C:\Windows\System32\cmd.exe",
			@"C:\Windows\explorer.exe",
			@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe",
			@"pwsh.exe",
		};

		/// <summary>
		/// Maps each WMI namespace to the classes dumped from it; CollectInfo puts "WMI\" in front
		/// of every resulting entry name.
		/// </summary>
		private static IDictionary<string, string[]> TargetWMINamespaceAndClasses =
			new Dictionary<string, string[]> {
				{ "root\\cimv2", CIMv2WMIClasses },
				{ "root\\SecurityCenter2", SecurityCenter2WMIClasses },
			};

		/// <summary>
		/// Each channel is exported to an evtx file in a temporary directory and then read back as
		/// evtlogs\&lt;channel&gt;.evtx.
		/// </summary>
		private static readonly string[] EventLogChannels = { "System", "Application", "Security" };

		/// <summary>
		/// Returns one "&lt;cls&gt;.txt" entry per class, holding every instance as a block of
		/// "name: value" lines. A class with no instances still yields an empty entry, and a class
		/// listed twice would make Add throw.
		/// </summary>
		private static IDictionary<string, byte[]> GetWMIDataToEntries(string ns, string[] classes)
		{
			// A null computer name connects to the local machine; the session is disposed when the
			// method returns.
			using var cimSession = CimSession.Create(null);
			var entries = new Dictionary<string, byte[]>();
			var builder = new StringBuilder();
			foreach (var cls in classes)
			{
				// The builder is reused across classes, so without this Clear each entry would
				// also carry the text of every earlier class.
				builder.Clear();
				foreach (var inst in cimSession.EnumerateInstances(ns, cls))
				{
					builder.AppendFormat("Instance of {0}: {{\n", cls);
					foreach (CimProperty prop in inst.CimInstanceProperties)
					{
						// PrintObject renders null as "<null>" and arrays as "[a, b]", so
						// multi-valued properties stay on one line.
						builder.AppendFormat("  {0}: {1}\n", prop.Name, PrintObject(prop.Value));
					}
					builder.Append("}\n\n");
				}
				entries.Add($"{cls}.txt", Encoding.UTF8.GetBytes(builder.ToString()));
			}
			return entries;
		}

		/// <summary>
		/// Writes the size, SHA256 and file version of every file below path, searching
		/// recursively. A file that cannot be opened or read gets a skip line instead. Errors
		/// raised by the enumeration itself are outside the try and reach the caller.
		/// </summary>
		private static void DumpDirectoryContents(TextWriter output, string path)
		{
			if (!Directory.Exists(path))
			{
				output.WriteLine("Directory not exist (or not a dir): {0}", path);
				return;
			}
			output.WriteLine("Dump directory: {0}", path);
			foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
			{
				output.WriteLine("File: {0}", file);
				try
				{
					using (var sha256 = SHA256.Create())
					using (var readStream = new FileStream(file, FileMode.Open, FileAccess.Read))
					{
						var digest = sha256.ComputeHash(readStream);
						FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(file);
						var fileInfo = new FileInfo(file);
						output.WriteLine("FileSize: {0}", fileInfo.Length);
						// BitConverter.ToString prints the digest as dash-separated uppercase hex
						// pairs, for example "0A-1B-…".
						output.WriteLine("SHA256: {0}", BitConverter.ToString(digest));
						output.WriteLine("FileVersion: {0}", versionInfo.FileVersion ?? "n/a");
						output.WriteLine();
					}
				}
				catch (Exception e)
				{
					output.WriteLine("*** File skipped due to exception: {0}", e);
				}
			}
		}
		
		/// <summary>
		/// Expands module with Libs.EnumerateFilesWithPlaceholder. For each file that exists, it
		/// asks WMI which Win32_Process instances are associated with that CIM_DataFile, meaning
		/// the processes that have it loaded, and prints each one. A pattern that matches nothing
		/// writes nothing.
		/// </summary>
		private static void GetHostProcessesToModule(string module, TextWriter output)
		{
			List<string> files = Libs.EnumerateFilesWithPlaceholder(module);
			using var cimSession = CimSession.Create(null);

			foreach (string file in files)
			{
				output.WriteLine("Found hook DLL {0}, searching for loaded process:", file);
				// The path sits inside a quoted WQL key, so EscapeWql doubles backslashes and
				// escapes single quotes before it is inserted.
				var queryResult = cimSession.QueryInstances(
					"root\\cimv2",
					"wql",
					$"ASSOCIATORS OF {{CIM_DataFile.Name='{EscapeWql(file)}'}} WHERE ResultClass = Win32_Process"
				);
				// QueryInstances results are produced while they are enumerated, so the try wraps
				// the loop. A CimException is logged, and the next file is still processed despite
				// the word "exit" in the message.
				try
				{
					foreach (var process in queryResult)
					{
						output.WriteLine("{0}", process);
					}
				}
				catch (CimException e)
				{
					output.WriteLine("CIMException thrown: {0}, exit...", e);
				}
				output.WriteLine();
			}
		}

		/// <summary>
		/// Checks six DLL name patterns in system32\drivers, then the same six in syswow64\drivers,
		/// then one pattern whose version sits in a directory name. Results appear in the output in
		/// that order.
		/// </summary>
		private static void SearchHookDLLs(TextWriter output)
		{
			const string generic32 = @"c:\windows\system32\drivers\epdlpx86_<ver>.dll";
			const string generic64 = @"c:\windows\system32\drivers\epdlpx64_<ver>.dll";
			const string copyhelper32 = @"c:\windows\system32\drivers\epdlp_copyhelperx86_<ver>.dll";
			const string copyhelper64 = @"c:\windows\system32\drivers\epdlp_copyhelperx64_<ver>.dll";
			const string browserhelper32 = @"c:\windows\system32\drivers\epdlp_browserhelperx86_<ver>.dll";
			const string browserhelper64 = @"c:\windows\system32\drivers\epdlp_browserhelperx64_<ver>.dll";
			GetHostProcessesToModule(generic32, output);
			GetHostProcessesToModule(generic64, output);
			GetHostProcessesToModule(copyhelper32, output);
			GetHostProcessesToModule(copyhelper64, output);
			GetHostProcessesToModule(browserhelper32, output);
			GetHostProcessesToModule(browserhelper64, output);

			const string generic32wow64 = @"c:\windows\syswow64\drivers\epdlpx86_<ver>.dll";
			const string generic64wow64 = @"c:\windows\syswow64\drivers\epdlpx64_<ver>.dll";
			const string copyhelper32wow64 = @"c:\windows\syswow64\drivers\epdlp_copyhelperx86_<ver>.dll";
			const string copyhelper64wow64 = @"c:\windows\syswow64\drivers\epdlp_copyhelperx64_<ver>.dll";
			const string browserhelper32wow64 = @"c:\windows\syswow64\drivers\epdlp_browserhelperx86_<ver>.dll";
			const string browserhelper64wow64 =
				@"c:\windows\syswow64\drivers\epdlp_browserhelperx64_<ver>.dll";
			GetHostProcessesToModule(generic32wow64, output);
			GetHostProcessesToModule(generic64wow64, output);
			GetHostProcessesToModule(copyhelper32wow64, output);
			GetHostProcessesToModule(copyhelper64wow64, output);
			GetHostProcessesToModule(browserhelper32wow64, output);
			GetHostProcessesToModule(browserhelper64wow64, output);

			// Here <ver> is a directory component, so Libs first enumerates the matching
			// subdirectories and then checks for the file inside each one.
			const string browserhelperhlp = @"c:\windows\syswow64\drivers\<ver>\epdlp_hook_hlp.dll";
			GetHostProcessesToModule(browserhelperhlp, output);
		}

		/// <summary>
		/// Streams the whole file through SHA256; it throws if the file cannot be opened.
		/// </summary>
		private static byte[] ComputeFileHash(string f)
		{
			using (FileStream readStream = new FileStream(f, FileMode.Open, FileAccess.Read))
			using (SHA256 sha256 = SHA256.Create())
			{
				return sha256.ComputeHash(readStream);
			}
		}

		private static bool CompareFileHash(string f, byte[] digest)
		{
			byte[] fileDigest = ComputeFileHash(f);
			// The digests are compared byte by byte.
			return fileDigest.SequenceEqual(digest);
		}

		private static string EscapeWql(string value)
		{
			// For example, C:\a\b'c becomes C:\\a\\b\'c; a null input returns null.
			return value?.Replace(@"\", @"\\").Replace("'", @"\'");
		}

		/// <summary>
		/// Looks up the service by exact Name and lists the modules loaded in the process whose
		/// ProcessId it reports. If no service matches, nothing is written.
		/// </summary>
		private static void EnumerateLoadedDLLsInServiceProcess(TextWriter output, string name)
		{
			using var cimSession = CimSession.Create(null);
			foreach (var service in cimSession.QueryInstances(
				"root\\cimv2",
				"wql",
				$"SELECT ProcessId FROM Win32_Service WHERE Name = '{EscapeWql(name)}'"
			))
			{
				// ProcessId is converted as-is; any failure opening that pid is handled inside
				// EnumerateModulesInProcess.
				int pid = Convert.ToInt32(service.CimInstanceProperties["ProcessId"].Value);
				EnumerateModulesInProcess(output, pid);
			}
		}

		/// <summary>
		/// For each entry in CommonShells, lists the modules of every running process that matches
		/// it, so several open shells each produce a block.
		/// </summary>
		private static void EnumerateModulesInCommonShells(TextWriter output)
		{
			using (var cimSession = CimSession.Create(null))
			{
				foreach (string shell in CommonShells)
				{
					string queryString;
					if (Path.IsPathRooted(shell))
					{
						queryString =
							$"SELECT Handle FROM Win32_Process WHERE ExecutablePath = '{shell}'";
					}
					else
					{
						queryString =
							$"SELECT Handle FROM Win32_Process WHERE Name = '{shell}'";
					}

					// cimSession.QueryInstances doesn't take double-backslash path verbatim, but instead unescape the path first
					// so we need to escape the escape sequence before the unescape operation would be performed
					// we jump through the hoop in order to keep the diagnosis print readable. Double-backslash may cause backslash-overuse confusion.
					queryString = queryString.Replace(@"\", @"\\");

					var queryResult = cimSession.QueryInstances(
						"root\\cimv2",
						"wql",
						queryString
					);
					foreach (var process in queryResult)
					{
						// The Handle property of Win32_Process holds the pid as a string, which
						// Convert.ToInt32 parses.
						int pid = Convert.ToInt32(process.CimInstanceProperties["Handle"].Value);
						EnumerateModulesInProcess(output, pid);
					}
				}
			}
		}

		/// <summary>
		/// Prints the process path and then each loaded module with its file version. A module
		/// whose file no longer exists prints "n/a (file removed)". Access-denied failures are
		/// dropped silently and any other error goes to stderr, so no exception leaves this method.
		/// </summary>
		private static void EnumerateModulesInProcess(TextWriter output, int pid)
		{
			try
			{
				Process process = Process.GetProcessById(pid);
				output.WriteLine($"Process pid={process.Id}, path={process.MainModule.FileName}");
				foreach (ProcessModule module in process.Modules)
				{
					try
					{
						output.WriteLine(
							$"  Module path={module.FileName}, ver={module.FileVersionInfo.FileVersion ?? "n/a"}");
					}
					catch (FileNotFoundException)
					{
						output.WriteLine($"  Module path={module.FileName}, ver=n/a (file removed)");
					}
				}

				output.WriteLine();
			}
			catch (Exception e)
			{
				// ignore ERROR_ACCESS_DENIED
				// .NETFramework bug note:
				// `e.HResult != unchecked((int) 0x80070005)` doesn't work for the .NETFramework version.
				// [ERROR_ACCESS_DENIED = 0x80070005] -> e.HResult is -2147024891
				// [ERROR_ACCESS_DENIED = 0x80070005] -> e.Win32Exception.ErrorCode -2147024891
				// [ERROR_ACCESS_DENIED = 0x80070005] -> e.Win32Exception.NativeErrorCode 5
				// ref: https://github.com/dotnet/runtime/issues/9811#issuecomment-396913575
				if (e.GetType() != typeof(Win32Exception) || (e as Win32Exception).NativeErrorCode != 5)
				{
					Console.Error.WriteLine("An error occurred in EnumerateModulesInProcess: " + e.Message);
					Console.Error.WriteLine(e.StackTrace);
				}
			}
		}

		/// <summary>
		/// For each process named executableName, walks its CIM_ProcessExecutable references to
		/// find a loaded module whose file name equals dllname, ignoring case. It then reports
		/// whether that file's SHA256 matches dllhash. Modules checked before the match get a
		/// "Skip" line.
		/// </summary>
		private static void SearchLoadedDLLByName(
			TextWriter output,
			string dllname,
			byte[] dllhash,
			string executableName
		)
		{
			using var cimSession = CimSession.Create(null);
			var queryResultProcess = cimSession.QueryInstances(
				"root\\cimv2",
				"wql",
				$"SELECT Name, Handle FROM Win32_Process WHERE Name = '{EscapeWql(executableName)}'"
			);
			foreach (var process in queryResultProcess)
			{
				var processName = process.CimInstanceProperties["Name"].Value;
				var processHandle = process.CimInstanceProperties["Handle"].Value;
				output.WriteLine("Found candidate process {0} (pid={1})", processName, processHandle);

				// processHandle is inserted as the key value without quotes or escaping.
				var queryResultAssoc = cimSession.QueryInstances(
					"root\\cimv2",
					"wql",
					$"REFERENCES OF {{Win32_Process.Handle={processHandle}}} WHERE ResultClass = CIM_ProcessExecutable"
				);
				foreach (var assoc in queryResultAssoc)
				{
					// Antecedent is the CIM_DataFile side of the association, and its Name is the
					// module's full path.
					var antecedent = assoc.CimInstanceProperties["Antecedent"].Value as CimInstance;
					var antecedentPath = antecedent.CimInstanceProperties["Name"].Value.ToString();
					if (dllname.Equals(Path.GetFileName(antecedentPath), StringComparison.OrdinalIgnoreCase))
					{
						bool same = CompareFileHash(antecedentPath, dllhash);
						output.WriteLine("DLL {0} found in Process {1} (pid={2}), same={3}",
							antecedentPath, executableName, processHandle, same);
						// Only the first matching module in each process is reported; the
						// references after it are not listed.
						break;
					}
					else
					{
						output.WriteLine("Skip DLL {0}", antecedentPath);
					}
				}
			}
		}

		/// <summary>
		/// Reads the string value "Manifest" under the HKLM key and drops everything from the first
		/// '|' on. It then reports that path and whether the same path with a .dll extension
		/// exists. For example, "C:\x\addin.vsto|vstolocal" gives C:\x\addin.vsto and checks
		/// C:\x\addin.dll.
		/// </summary>
		private static void SearchMSOfficeHookDLL(TextWriter output, string regkey, string exeName)
		{
			const string valueName = "Manifest";
			RegistryKey key = Registry.LocalMachine.OpenSubKey(regkey);
			// OpenSubKey returns null for a missing key, and the null-conditional sends that case
			// to the same "does not exist" branch as a missing value.
			object subkeyValue = key?.GetValue(valueName);
			if (subkeyValue == null)
			{
				output.WriteLine($@"Registry key/value does not exist: {regkey}/{valueName}");
			}
			else
			{
				try
				{
					// A value that is not a string, such as a DWORD, makes this cast throw, and
					// the catch below reports its actual type.
					string manifest = (string)subkeyValue;
					int vstoMarkerIndex = manifest.IndexOf('|');
					if (vstoMarkerIndex != -1)
					{
						manifest = manifest.Substring(0, vstoMarkerIndex);
					}

					output.WriteLine($@"Plugin vsto: {manifest}");
					string manifestDll = Path.ChangeExtension(manifest, ".dll");
					bool exists = File.Exists(manifestDll);
					output.WriteLine($@"Plugin dll: {manifestDll}, file{(exists ? "" : " NOT")} exists");
				}
				catch (InvalidCastException)
				{
					output.WriteLine(
						$"Registry key/value type mismatched: expected string, got {subkeyValue.GetType()}");
				}
			}
		}

		private static void SearchMSOfficeHookDLLs(TextWriter output)
		{
			// These are the three Office add-in keys, each checked in turn with its host
			// executable name.
			var registryKeys = new (string regkey, string exeName)[] {
				(@"SOFTWARE\Microsoft\Office\Excel\Addins\FendetroExcel", "excel.exe"),
				(@"SOFTWARE\Microsoft\Office\Powerpoint\Addins\FendetroPowerpoint", "powerpnt.exe"),
				(@"SOFTWARE\Microsoft\Office\Word\Addins\FendetroWord", "winword.exe"),
			};
			foreach (var (regkey, exeName) in registryKeys)
			{
				SearchMSOfficeHookDLL(output, regkey, exeName);
			}
		}

		/// <summary>
		/// Runs the diagnostic tool, if it is installed, to write nsdiag.zip into outdir and
		/// returns that zip's bytes. The result is an empty array when the tool is missing and null
		/// when no zip was produced. outdir must end with a separator because the file name is
		/// appended directly.
		/// </summary>
		private static byte[] GetNSLog(string outdir)
		{
			const string nsdiag = @"c:\Program Files (x86)\Netskope\STAgent\nsdiag.exe";
			if (!File.Exists(nsdiag))
			{
				return new byte[] { };
			}

			ProcessStartInfo psInfo = new ProcessStartInfo()
			{
				FileName = nsdiag,
				Arguments = $@"-o ""{outdir}nsdiag.zip"""
			};
			Process p = Process.Start(psInfo);
			// This blocks until the tool exits, with no timeout.
			p.WaitForExit();
			return ExtractFileToBytes($@"{outdir}nsdiag.zip");
		}

		/// <summary>
		/// Creates or overwrites filename. Each key becomes an entry path, and a null value gives
		/// an empty entry.
		/// </summary>
		private static void ZipDataToArchive(string filename, IDictionary<string, byte[]> entries)
		{
			using (var fs = new FileStream(filename, FileMode.Create))
			using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
			{
				foreach (var keyValuePair in entries)
				{
					ZipArchiveEntry entry = archive.CreateEntry(keyValuePair.Key);
					Stream stream = entry.Open();
					if (keyValuePair.Value != null)
					{
						stream.Write(keyValuePair.Value, 0, keyValuePair.Value.Length);
					}

					// In Create mode ZipArchive allows only one entry stream open for writing, so
					// each stream is closed before the next CreateEntry.
					stream.Close();
				}
			}
		}

		/// <summary>
		/// Sets CrashDumpEnabled to 7 under CrashControl. Failures caused by missing rights are
		/// swallowed, so the command prints nothing either way.
		/// </summary>
		private static void EnableKernelDump()
		{
			try
			{
				var subkey = Registry.LocalMachine.CreateSubKey(
					@"SYSTEM\CurrentControlSet\Control\CrashControl", true);
				subkey.SetValue("CrashDumpEnabled", 0x7);
			}
			catch (System.Security.SecurityException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		/// <summary>
		/// Sets DumpType to 2 under the Windows Error Reporting LocalDumps key, swallowing
		/// permission failures the same way.
		/// </summary>
		private static void EnableUserDump()
		{
			try
			{
				var subkey =
					Registry.LocalMachine.CreateSubKey(
						@"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps", true);
				subkey.SetValue("DumpType", 0x2);
			}
			catch (System.Security.SecurityException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		/// <summary>
		/// Formats CIM property values: primitives and strings through ToString, arrays
		/// recursively. For example, an int array {1, 2} gives "[1, 2]" and an empty array gives
		/// "[]".
		/// </summary>
		private static string PrintObject(object obj)
		{
			if (obj == null)
			{
				return "<null>";
			}

			if (obj.GetType().IsPrimitive || (obj is string))
			{
				return obj.ToString();
			}

			if (obj is Array)
			{
				var builder = new StringBuilder();
				var array = obj as Array;
				builder.Append("[");
				for (int i = 0; i < array.Length; i++)
				{
					object element = array.GetValue(i);
					builder.Append(PrintObject(element));
					if (i != array.Length - 1)
					{
						builder.Append(", ");
					}
				}
				builder.Append("]");
				return builder.ToString();
			}

			return obj.ToString();
		}

		/// <summary>
		/// Exports only events created in the last 24 hours, since timediff is measured in
		/// milliseconds. Without the right to read a channel, no file is written, and the later
		/// read returns null for that entry.
		/// </summary>
		private static void ExportEventLogs(string ch, string outfile)
		{
			try
			{
				var session = new EventLogSession();
				session.ExportLog(ch, PathType.LogName, "*[System[TimeCreated[timediff(@SystemTime) < 86400000]]]",
					outfile);
			}
			catch (UnauthorizedAccessException)
			{
				// skip, "jump to next task"
			}
		}

		/// <summary>
		/// Reads the whole file into memory and returns null when it does not exist. The size is
		/// cast to int for Read, so it must fit in an int.
		/// </summary>
		private static byte[] ExtractFileToBytes(string file)
		{
			try
			{
				using (var stream = new FileStream(file, FileMode.Open))
				{
					long size = stream.Seek(0, SeekOrigin.End);
					var data = new byte[size];
					stream.Seek(0, SeekOrigin.Begin);
					stream.Read(data, 0, (int)size);
					return data;
				}
			}
			catch (FileNotFoundException)
			{
				return null;
			}
		}

		/// <summary>
		/// Runs prog without a shell and returns its standard output re-encoded as UTF-8. Reading
		/// to the end before WaitForExit keeps the child from blocking on a full output pipe.
		/// </summary>
		private static byte[] RunProgramAndGetStdout(string prog, string args)
		{
			var psInfo = new ProcessStartInfo
			{
				FileName = prog,
				Arguments = args,
				RedirectStandardOutput = true,
				UseShellExecute = false
			};

			var p = Process.Start(psInfo);
			string data = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return Encoding.UTF8.GetBytes(data);
		}

		/// <summary>
		/// Runs "reg export" into dump.reg inside a fresh temporary directory, then copies the text
		/// into writer. If the key does not exist, reg writes no file and nothing is appended.
		/// </summary>
		private static void ExportRegistryKey(TextWriter writer, string regkey)
		{
			using (var temp = new TemporaryDirectory())
			{
				var psInfo = new ProcessStartInfo
				{
					FileName = "reg",
					WorkingDirectory = temp.Path,
					Arguments = "export \"" + regkey + "\" dump.reg"
				};
				var p = Process.Start(psInfo);
				p.WaitForExit();
				try
				{
					using (var stream = new FileStream(Path.Combine(temp.Path, "dump.reg"), FileMode.Open, FileAccess.Read))
					{
						// This StreamReader constructor still detects a byte order mark, so a
						// UTF-16 file from reg is decoded correctly despite the writer's UTF-8
						// encoding.
						string regexport = new StreamReader(stream, writer.Encoding).ReadToEnd();
						writer.Write(regexport);
					}
				}
				catch (FileNotFoundException)
				{
					return;
				}
			}
		}

		private static bool IsUserAdmin()
		{
			var identity = WindowsIdentity.GetCurrent();
			var principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Returns the chosen action without running it. No arguments means collect with defaults,
		/// and an unknown command shows the help text.
		/// </summary>
		private static Action parseArgs(string[] args)
		{
			if (args.Length == 0) return () => CollectInfo(new string[] { });
			var command = args[0];
			var rest = args.Skip(1).ToArray();
			switch (command)
			{
				case "help":
					return () => PrintHelp(rest);
				case "collect":
					return () => CollectInfo(rest);
				case "setkdump":
					return () => EnableKernelDump();
				case "setudump":
					return () => EnableUserDump();
				case "version":
					return () => PrintVersion();
				default:
					return () => PrintHelp(rest);
			}
		}

		private static void CollectInfo(string[] args)
		{
			string OutFileName;

			if (args.Length == 0)
			{
				OutFileName = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
					"Fendetro_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
			}
			else if (args.Length >= 2 && args[0] == "-o")
			{
				try
				{
					string userValue = Path.GetFullPath(args[1]);
					if (!Directory.Exists(Path.GetDirectoryName(userValue)))
					{
						Console.Error.WriteLine("Parent directory not exists. See `{0} help`.",
							Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
						return;
					}

					if (Directory.Exists(userValue))
					{
						Console.Error.WriteLine(
							"Cannot overwrite because target path points to a directory. See `{0} help`.",
							Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
						return;
					}

					OutFileName = userValue;
				}
				catch (ArgumentException)
				{
					Console.Error.WriteLine("Invalid argument. See `{0} help`.",
						Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
					return;
				}
			}
			else
			{
				Console.Error.WriteLine("Invalid argument. See `{0} help`.",
					Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
				return;
			}

			Console.WriteLine("Saving data to {0}", OutFileName);
			using (new ConsoleSpinner("Collecting data ", true))
			{
				var entries = new Dictionary<string, byte[]>();

				foreach (var query in TargetWMINamespaceAndClasses)
				{
					string ns = query.Key;
					string[] classes = query.Value;
					foreach (var entry in GetWMIDataToEntries(ns, classes))
					{
						entries.Add(@"WMI\" + entry.Key, entry.Value);
					}
				}

				// Runs fn against a UTF-8 writer, without a byte order mark, over a memory buffer
				// and stores the bytes under name. The writer is disposed before ToArray so that
				// buffered text is flushed. The indexer replaces a repeated name instead of
				// throwing.
				Action<string, Action<TextWriter>> addToEntries = (name, fn) =>
				{
					using (var x = new MemoryStream())
					{
						using (var writer = new StreamWriter(x, new UTF8Encoding(false)))
						{
							fn(writer);
						}
						entries[name] = x.ToArray();
					}
				};

				addToEntries("hooks.txt", writer => SearchHookDLLs(writer));
				addToEntries("epdlp.txt", writer => EnumerateLoadedDLLsInServiceProcess(writer, "epdlp"));
				addToEntries("shells.txt", writer => EnumerateModulesInCommonShells(writer));
				addToEntries("installdirs.txt", writer =>
				{
					DumpDirectoryContents(writer, @"C:\Program Files\Fendetro\EPDLP");
					DumpDirectoryContents(writer, @"C:\Program Files (x86)\Netskope\EPDLP Deployment");
				});
				addToEntries("office.txt", writer => SearchMSOfficeHookDLLs(writer));
				addToEntries("epdlp.reg", writer => ExportRegistryKey(writer, @"HKLM\Software\Fendetro\EPDLP"));
				addToEntries("epdlpinstall.reg",
					writer => ExportRegistryKey(writer, @"HKLM\Software\Fendetro\EPDLPInstall"));

				// temp holds the event log exports and the diagnostic zip; it is deleted only
				// after the archive has been written.
				using (var temp = new TemporaryDirectory())
				{
					entries.Add("fltmc.txt", RunProgramAndGetStdout("fltmc", ""));
					entries.Add("fltmc-instances.txt", RunProgramAndGetStdout("fltmc", "instances"));
					entries.Add("fltmc-volumes.txt", RunProgramAndGetStdout("fltmc", "volumes"));

					foreach (string channel in EventLogChannels)
					{
						// temp.Path ends with a backslash, so this gives <temp>\System.evtx and so
						// on.
						string temppath = $@"{temp.Path}{channel}.evtx";
						ExportEventLogs(channel, temppath);
						entries.Add(@"evtlogs\" + channel + ".evtx", ExtractFileToBytes(temppath));
					}

					entries.Add("nsdiag.zip", GetNSLog(temp.Path));

					ZipDataToArchive(OutFileName, entries);
				}

				// Opens the folder containing the archive through the shell.
				Process.Start(new ProcessStartInfo()
				{
					FileName = Path.GetDirectoryName(OutFileName),
					UseShellExecute = true,
					Verb = "open"
				});
			}
		}

		private static void PrintHelp(string[] args)
		{
			string progname = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
			Console.WriteLine(
				$@"Usage: {progname} [command [args...]]

Description:
  epdlp-collect is the diagnosis tool for EPDLP, designed to automate info-collecting tasks usually performed
  in support cases.

Commands:
  collect [-o <output_file>]
    Collect information. If output_file is not specified, a Save To dialog shows to ask for a output filename.

  help
    Print this help message.

  setkdump
    Set kernel dump config to ""Auto"".

  setudump
    Set user dump config to ""Full"".

  version
    Print a version string generated at build time, and exit.
"
			);
		}

		private static void PrintVersion()
		{
			Console.WriteLine("{0}", GetBuildTime());
		}

		/// <summary>
		/// Returns the text after "+build" in the informational version, so "1.0+build42" gives
		/// "42". The result is "n/a" when the marker is absent. It is also "n/a" when the attribute
		/// is missing, because GetCustomAttribute then returns null and the access throws
		/// NullReferenceException.
		/// </summary>
		private static string GetBuildTime()
		{
			try
			{
				string infoVer = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
					.InformationalVersion;
				int attr_pos = infoVer.IndexOf("+build");
				if (attr_pos >= 0)
				{
					// The 6 is the length of "+build".
					return infoVer.Substring(attr_pos + 6);
				}
			}
			catch (NullReferenceException)
			{
				// Fallback to default value: "n/a"
			}

			return "n/a";
		}

		/// <summary>
		/// Starts this executable again with the "runas" verb, passing each argument wrapped in
		/// quotes with inner quotes escaped, so a"b becomes "a\"b". It returns true once the
		/// elevated copy has started. It returns false when the prompt is declined, letting the
		/// unelevated run go on.
		/// </summary>
		private static bool RerunAsAdmin(string[] args)
		{
			Console.Out.WriteLine(
				"The program will re-launch as admin. If you would rather run as normal user, click 'Cancel' on the runas dialog that will pop-up shortly.");
			Console.Out.WriteLine("Press enter to continue...");
			Console.In.ReadLine();

			string argString = string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\""));
			var psInfo = new ProcessStartInfo()
			{
				Arguments = argString,
				FileName = Process.GetCurrentProcess().MainModule.FileName,
				UseShellExecute = true,
				Verb = "runas"
			};
			try
			{
				var proc = Process.Start(psInfo);
				if (proc != null)
				{
					// Close only releases the handle; the elevated process keeps running.
					proc.Close();
					return true;
				}
			}
			catch (Win32Exception)
			{
				// e.g. user didn't press "yes"
			}

			Console.Out.WriteLine("Continue as normal user, but some data will not be collected.");
			return false;
		}

		[STAThread]
		private static void Main(string[] args)
		{
			// When the elevated copy starts, this instance exits without running the command, so
			// the work is done only once.
			if (!IsUserAdmin())
			{
				if (RerunAsAdmin(args))
				{
					// nothing to see here, folks...
					return;
				}
			}

			var parsedArgs = parseArgs(args);
			parsedArgs();
		}
	}
}
