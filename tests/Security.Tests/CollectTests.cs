/*
 * Runs epdlp-collect under mono with WMI_REPOSITORY, MONO_REGISTRY_PATH and EVENTLOG_DIR pointing
 * at fixture files in temp directories, then reads the archive it writes. Windows paths that the
 * tool touches resolve as literal file names in its working directory, so the fixtures create them
 * there. Other tests cover the default Desktop output and rejected output paths, and call
 * Libs.EnumerateFilesWithPlaceholder directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EPDLPCollect;
using Xunit;

namespace Security.Tests
{
	public class CollectTests
	{
		private static readonly string Exe = Tool.Output("001_EPDLPCollect", "epdlp-collect.exe");

		/// <summary>A Mono registry value file for one HKLM key.</summary>
		private static void RegistryValues(string registry, string key, string values)
		{
			// The key path becomes lowercased directories under LocalMachine, e.g.
			// software\fendetro\epdlp gives LocalMachine/software/fendetro/epdlp/values.xml.
			string dir = Path.Combine(registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + values + "</values>");
		}

		/// <summary>
		/// TimeCreated is now minus age in UTC, so the System.evtx checks expect a 1 h old event
		/// kept and a 2 day old one dropped.
		/// </summary>
		private static string Event(TimeSpan age, string message) =>
			$"<Event><System><TimeCreated SystemTime=\"{DateTime.UtcNow - age:yyyy-MM-ddTHH:mm:ss.fffffffZ}\"/></System><Data>{message}</Data></Event>";

		[Fact]
		public void CollectWritesEveryEntryFromItsInput()
		{
			string work = Tool.TempDir(), registry = Tool.TempDir(), logs = Tool.TempDir();
			// A live sleep process supplies a real pid for the fixture's service, shell process
			// and hook DLL link; the finally block kills it.
			using (Process child = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false }))
			{
				try
				{
					string repository = Path.Combine(work, "..", Path.GetFileName(work) + ".xml");
					// Doubled braces give a literal Volume{1}, and the CIM_ProcessExecutable pair
					// ties the hook DLL to the sleep process.
					File.WriteAllText(repository, $@"<repository><namespace name='root\cimv2'>
  <Win32_Service><Name key='true'>epdlp</Name><ProcessId type='uint32'>{child.Id}</ProcessId></Win32_Service>
  <Win32_Process><Handle key='true'>{child.Id}</Handle><Name>pwsh.exe</Name></Win32_Process>
  <Win32_Volume><DeviceID key='true'>\\?\Volume{{1}}\</DeviceID><Name>C:\</Name></Win32_Volume>
  <CIM_ProcessExecutable>
    <Antecedent type='ref'>\\HOST\root\cimv2:CIM_DataFile.Name=""c:\\windows\\system32\\drivers\\epdlpx64_2.1.dll""</Antecedent>
    <Dependent type='ref'>\\HOST\root\cimv2:Win32_Process.Handle=""{child.Id}""</Dependent>
  </CIM_ProcessExecutable>
</namespace></repository>");
					// Path.Combine keeps the Windows path as one name, so this is a directory
					// literally called c:\windows\system32\drivers inside work.
					Directory.CreateDirectory(Path.Combine(work, @"c:\windows\system32\drivers"));
					File.WriteAllText(Path.Combine(work, @"c:\windows\system32\drivers", "epdlpx64_2.1.dll"), "hook");
					Directory.CreateDirectory(Path.Combine(work, @"C:\Program Files\Fendetro\EPDLP"));
					File.WriteAllText(Path.Combine(work, @"C:\Program Files\Fendetro\EPDLP", "epdlp.exe"), "agent");
					File.WriteAllText(Path.Combine(work, @"C:\Office\FendetroWord.dll"), "addin");
					// The Manifest value carries a |vstolocal suffix, and office.txt is expected
					// to report FendetroWord.dll beside the .vsto as existing.
					RegistryValues(registry, @"software\microsoft\office\word\addins\fendetroword",
						@"<value name='Manifest' type='string'>C:\Office\FendetroWord.vsto|vstolocal</value>");
					RegistryValues(registry, @"software\fendetro\epdlp", "<value name='Mode' type='string'>block</value><value name='Level' type='int'>3</value>");
					File.WriteAllText(Path.Combine(logs, "System.xml"),
						"<Events>" + Event(TimeSpan.FromHours(1), "recent") + Event(TimeSpan.FromDays(2), "old") + "</Events>");

					string zip = Path.Combine(work, "out.zip");
					// With work as the working directory, the tool's Windows paths land on the
					// files made above.
					Tool.Run(Exe, "collect -o " + zip, new Dictionary<string, string>
					{
						["WMI_REPOSITORY"] = repository, ["MONO_REGISTRY_PATH"] = registry, ["EVENTLOG_DIR"] = logs,
					}, work);

					using (ZipArchive archive = ZipFile.OpenRead(zip))
					{
						string Entry(string name)
						{
							using (var reader = new StreamReader(archive.GetEntry(name).Open(), Encoding.UTF8))
							{
								return reader.ReadToEnd();
							}
						}

						Assert.Contains(@"WMI\Win32_MappedLogicalDisk.txt", archive.Entries.Select(e => e.FullName));
						// Instances are dumped as indented Name: value lines joined with \n.
						Assert.Contains("Instance of Win32_Volume: {\n  DeviceID: \\\\?\\Volume{1}\\\n  Name: C:\\\n}", Entry(@"WMI\Win32_Volume.txt"));
						// The fixture has no AntivirusProduct class, yet its file is still
						// written, empty.
						Assert.Equal("", Entry(@"WMI\AntivirusProduct.txt"));
						// The hook's directory and file name are joined with '/', and CR is
						// stripped so line endings don't matter.
						Assert.Contains($"Found hook DLL c:\\windows\\system32\\drivers/epdlpx64_2.1.dll, searching for loaded process:\nWin32_Process (Handle = \"{child.Id}\")",
							Entry("hooks.txt").Replace("\r", ""));
						Assert.Contains($"Process pid={child.Id}, path=", Entry("epdlp.txt"));
						Assert.Contains("  Module path=", Entry("epdlp.txt"));
						Assert.Contains($"Process pid={child.Id}, path=", Entry("shells.txt"));
						// BitConverter.ToString gives uppercase hex pairs joined by hyphens, the
						// form installdirs.txt is expected to print for epdlp.exe.
						string sha = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("agent")));
						Assert.Contains("SHA256: " + sha, Entry("installdirs.txt"));
						Assert.Contains(@"Plugin dll: C:\Office\FendetroWord.dll, file exists", Entry("office.txt"));
						Assert.Contains(@"Registry key/value does not exist: SOFTWARE\Microsoft\Office\Excel\Addins\FendetroExcel/Manifest", Entry("office.txt"));
						string reg = Entry("epdlp.reg");
						Assert.StartsWith("Windows Registry Editor Version 5.00", reg);
						// .reg lines end in CRLF, and the key is written as
						// Software\Fendetro\EPDLP rather than in its stored lowercase.
						Assert.Contains("[HKEY_LOCAL_MACHINE\\Software\\Fendetro\\EPDLP]\r\n", reg);
						Assert.Contains("\"Mode\"=\"block\"", reg);
						Assert.Contains("\"Level\"=dword:00000003", reg);
						Assert.Equal("", Entry("epdlpinstall.reg"));
						// fltmc is found on PATH, where Tool.Run puts stubs/bin first.
						Assert.Contains("Filter Name", Entry("fltmc.txt"));
						Assert.Contains("Instance Name", Entry("fltmc-instances.txt"));
						Assert.Contains("Dos Name", Entry("fltmc-volumes.txt"));
						Assert.Contains("recent", Entry(@"evtlogs\System.evtx"));
						Assert.DoesNotContain("old", Entry(@"evtlogs\System.evtx"));
						// There is no Security.xml, so the export is an empty <Events /> and
						// nothing else.
						Assert.DoesNotContain("Event", Entry(@"evtlogs\Security.evtx").Replace("<Events />", ""));
					}
				}
				finally
				{
					child.Kill();
				}
			}
		}

		[Fact]
		public void CollectWithoutArgumentsWritesToTheDesktop()
		{
			string home = Tool.TempDir();
			Directory.CreateDirectory(Path.Combine(home, "Desktop"));
			// HOME moves the Desktop into the temp directory, and the registry path points at the
			// same empty place.
			Tool.Run(Exe, "collect", new Dictionary<string, string> { ["HOME"] = home, ["MONO_REGISTRY_PATH"] = home }, home);
			// Exactly one file must exist, named Fendetro_ followed by an 8-digit and a 6-digit
			// stamp.
			Assert.Matches(@"^Fendetro_\d{8}_\d{6}\.zip$", Path.GetFileName(Directory.GetFiles(Path.Combine(home, "Desktop")).Single()));
		}

		[Theory]
		[InlineData("collect -o missing/out.zip", "Parent directory not exists.")]
		[InlineData("collect -o folder", "Cannot overwrite because target path points to a directory.")]
		[InlineData("collect -o", "Invalid argument.")]
		public void CollectRejectsABadOutputPath(string args, string message)
		{
			string work = Tool.TempDir();
			Directory.CreateDirectory(Path.Combine(work, "folder"));
			var (_, _, err) = Tool.Run(Exe, args, null, work);
			Assert.StartsWith(message, err);
			// No file may appear anywhere, though the folder directory itself exists.
			Assert.Empty(Directory.GetFiles(work, "*", SearchOption.AllDirectories));
		}

		[Fact]
		public void PlaceholderPathsExpandToExistingFiles()
		{
			// Each Windows path is one literal file name here.
			string root = Tool.TempDir() + "/";
			Directory.CreateDirectory(root + @"c:\drv");
			File.WriteAllText(root + @"c:\drv/hook_1.2.dll", "");
			File.WriteAllText(root + @"c:\drv/hook_x.dll", "");
			File.WriteAllText(root + @"c:\drv/hook_1.2.dll.old", "");
			Directory.CreateDirectory(root + @"c:\wow/3.4");
			Directory.CreateDirectory(root + @"c:\wow/beta2");
			File.WriteAllText(root + @"c:\wow\3.4\hlp.dll", "");
			File.WriteAllText(root + @"c:\wow\beta2\hlp.dll", "");

			// The part before the last backslash stays one literal directory name, so the match
			// comes back as c:\drv/hook_1.2.dll; hook_x.dll and the .old file don't match <ver>.
			Assert.Equal(new[] { root + @"c:\drv/hook_1.2.dll" }, Libs.EnumerateFilesWithPlaceholder(root + @"c:\drv\hook_<ver>.dll"));
			// With <ver> in a directory segment, 3.4 is taken and beta2 is left out although its
			// hlp.dll exists.
			Assert.Equal(new[] { root + @"c:\wow\3.4\hlp.dll" }, Libs.EnumerateFilesWithPlaceholder(root + @"c:\wow\<ver>\hlp.dll"));
			// Without a placeholder, an existing path comes back as given and a missing one yields
			// nothing.
			Assert.Equal(new[] { root + @"c:\drv/hook_x.dll" }, Libs.EnumerateFilesWithPlaceholder(root + @"c:\drv/hook_x.dll"));
			Assert.Empty(Libs.EnumerateFilesWithPlaceholder(root + @"c:\drv\hook_y.dll"));
			// A placeholder in the first backslash segment throws.
			Assert.Throws<ArgumentException>(() => Libs.EnumerateFilesWithPlaceholder(root + @"<ver>\hlp.dll"));
		}
	}
}
