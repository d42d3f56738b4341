/*
 * Creates a uniquely named directory under the user's temp folder and deletes it with its contents
 * on Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EPDLPCollect
{
	internal class TemporaryDirectory : IDisposable
	{
		public TemporaryDirectory()
		{
			for (int i = 0; i < 100; i++)
			{
				string path = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName() + @"\";
				// CreateDirectory fails on an existing name, so a collision retries with a new
				// random name; Path ends with a backslash.
				if (CreateDirectory(path, IntPtr.Zero))
				{
					Path = path;
					return;
				}
			}

			throw new Exception("Cannot create temporary directory.");
		}

		public string Path { get; }

		public void Dispose()
		{
			try
			{
				Directory.Delete(Path, true);
			}
			catch (DirectoryNotFoundException)
			{
				// ok, already deleted
			}
		}

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool CreateDirectory(string path, IntPtr security);
	}
}
