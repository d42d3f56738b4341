/*
 * Locates the solution root and build configuration from the test assembly's folder and builds
 * output paths under them. It also makes temp directories and runs programs under mono with
 * redirected streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Security.Tests
{
	/// <summary>Runs a built program of the repository under mono, as a user would.</summary>
	internal static class Tool
	{
		internal static readonly string Root = FindRoot();

		/// <summary>
		/// The base directory ends in bin/&lt;Configuration&gt;/net48/; trimming '/' makes net48
		/// the last segment, so its parent, e.g. Debug, is the configuration.
		/// </summary>
		internal static readonly string Configuration =
			new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "Security.sln")))
			{
				dir = Path.GetDirectoryName(dir);
			}

			return dir;
		}

		internal static string Output(string project, string file) =>
			Path.Combine(Root, project, "bin", Configuration, "net48", file);

		internal static string TempDir()
		{
			// Each call makes a new uniquely named directory, and nothing here deletes it.
			string dir = Path.Combine(Path.GetTempPath(), "sectest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		internal static (int Code, string Out, string Err) Run(string exe, string args,
			IDictionary<string, string> env = null, string workDir = null)
		{
			var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = workDir ?? Path.GetTempPath(),
			};
			// stubs/bin goes first so its programs win over same-named ones on PATH; ':' is the
			// Unix separator.
			psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
			foreach (var pair in env ?? new Dictionary<string, string>())
			{
				psi.EnvironmentVariables[pair.Key] = pair.Value;
			}

			using (Process p = Process.Start(psi))
			{
				// Closing stdin gives any read of input an immediate end of stream.
				p.StandardInput.Close();
				// stderr is read asynchronously while stdout is read to the end, so neither full
				// pipe can stall the child.
				var err = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return (p.ExitCode, output, err.Result);
			}
		}
	}
}
