using System;
using System.Threading;

namespace epdlp_collect
{
	/// <summary>
	/// Writes the text and animates a spinner after it on a background thread while the instance
	/// lives; Dispose stops the spinner and ends the line. Without a console (output redirected)
	/// only the text is written.
	/// </summary>
	internal class ConsoleSpinner : IDisposable
	{
		private static readonly char[] Frames = { '|', '/', '-', '\\' };
		private readonly ManualResetEvent _stop = new ManualResetEvent(false);
		private readonly Thread _thread;
		private readonly bool _hideCursor;

		public ConsoleSpinner(string text, bool hideCursor)
		{
			Console.Write(text);
			if (Console.IsOutputRedirected)
			{
				return;
			}

			_hideCursor = hideCursor;
			if (_hideCursor)
			{
				Console.CursorVisible = false;
			}

			_thread = new Thread(Spin) { IsBackground = true };
			_thread.Start();
		}

		private void Spin()
		{
			for (int i = 0; !_stop.WaitOne(i == 0 ? 0 : 100); i++)
			{
				Console.Write(i == 0 ? "{0}" : "\b{0}", Frames[i % Frames.Length]);
			}

			Console.Write("\b ");
		}

		public void Dispose()
		{
			_stop.Set();
			if (_thread != null)
			{
				_thread.Join();
				if (_hideCursor)
				{
					Console.CursorVisible = true;
				}
			}

			Console.WriteLine();
		}
	}
}
