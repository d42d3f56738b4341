/*
 * Runs epdlp-collect's help, version and dump-setting commands under mono, then checks their
 * output or the Mono registry files they write.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Security.Tests
{
	public class EpdlpCollectTests
	{
		private static readonly string Exe = Tool.Output("001_EPDLPCollect", "epdlp-collect.exe");

		/// <summary>
		/// An unknown command also prints the usage and exits with 0.
		/// </summary>
		[Theory]
		[InlineData("help")]
		[InlineData("nonsense")]
		public void HelpPrintsUsage(string command)
		{
			var (code, output, _) = Tool.Run(Exe, command);
			Assert.Equal(0, code);
			Assert.StartsWith("Usage: ", output);
			Assert.Contains("epdlp-collect is the diagnosis tool", output);
			Assert.Contains("setudump", output);
		}

		[Fact]
		public void VersionPrintsBuildStamp()
		{
			var (_, output, _) = Tool.Run(Exe, "version");
			// The output is a single UTC timestamp, with trailing whitespace allowed.
			Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ\s*$", output);
		}

		[Theory]
		[InlineData("setkdump", @"system/currentcontrolset/control/crashcontrol", "CrashDumpEnabled", "7")]
		[InlineData("setudump", @"software/microsoft/windows/windows error reporting/localdumps", "DumpType", "2")]
		public void DumpSettingsAreWrittenToTheRegistry(string command, string key, string name, string value)
		{
			string registry = Tool.TempDir();
			Tool.Run(Exe, command, new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = registry });
			// Key paths are given lowercased with '/', as Mono lays them out, and each value must
			// be stored as int.
			string values = File.ReadAllText(Path.Combine(registry, "LocalMachine", key, "values.xml"));
			Assert.Contains($"name=\"{name}\"", values);
			Assert.Contains($"type=\"int\">{value}<", values);
		}
	}
}
