// Stand-in for the endpoint agent (not the product's code; the real one is a Windows service with
// a driver): serves the add-in's pipe, reads the .eml at each request's path, blocks it when its
// text (base64 parts decoded) matches one of the patterns given on the command line (regular
// expressions, case ignored), else allows it with a fresh bypass token, and prints each verdict.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal static class Program
{
	/// <summary>The pipe that the add-in's EPDLP_IPC connects to.</summary>
	private const string PipeName = "EPDLP_IPC";

	private static Regex[] s_patterns;

	private static void Main(string[] args)
	{
		s_patterns = args.Select(a => new Regex(a, RegexOptions.IgnoreCase)).ToArray();
		Console.WriteLine("epdlp-agent: serving pipe {0}, blocking {1}", PipeName, string.Join(", ", args));
		while (true)
		{
			var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
			pipe.WaitForConnection();
			Task.Run(() => Serve(pipe));
		}
	}

	private static void Serve(NamedPipeServerStream pipe)
	{
		using (pipe)
		{
			try
			{
				var utf8 = new UTF8Encoding(false);
				var reader = new StreamReader(pipe, utf8);
				string path = reader.ReadLine(), app = reader.ReadLine(), type = reader.ReadLine(), bcc = reader.ReadLine();
				string text = Text(path) + "\n" + bcc;
				Regex match = s_patterns.FirstOrDefault(p => p.IsMatch(text));
				string reply = match != null ? "BLOCK" : "ALLOW " + Guid.NewGuid().ToString("N");
				Console.WriteLine("{0} {1} '{2}' from {3}{4}", reply, type, path, app, match != null ? " (matches " + match + ")" : "");
				var writer = new StreamWriter(pipe, utf8) { NewLine = "\n" };
				writer.WriteLine(reply);
				writer.Flush();
			}
			catch (IOException e)
			{
				Console.WriteLine("request failed: " + e.Message);
			}
		}
	}

	/// <summary>The message's text with its base64 parts (attachments) decoded.</summary>
	private static string Text(string emlPath)
	{
		string eml = File.ReadAllText(emlPath);
		var text = new StringBuilder(eml);
		foreach (Match part in Regex.Matches(eml, @"Content-Transfer-Encoding: base64\r\n\r\n([A-Za-z0-9+/=\r\n]+)"))
		{
			text.Append('\n').Append(Encoding.UTF8.GetString(Convert.FromBase64String(part.Groups[1].Value)));
		}

		return text.ToString();
	}
}
