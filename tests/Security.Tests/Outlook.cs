using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FendetroOffice;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Win32;
using VelteTec;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Security.Tests
{
	/// <summary>The add-in's tests share the agent's pipe and the registry: one at a time.</summary>
	[CollectionDefinition("outlook", DisableParallelization = true)]
	public class OutlookCollection
	{
	}

	/// <summary>
	/// The stand-in Outlook with the add-in loaded on the UI thread, a WinForms message loop, as
	/// Outlook runs it. Mono's WinForms runs one such thread a process, so the sessions share it.
	/// </summary>
	internal sealed class OutlookSession : IDisposable
	{
		internal const string SkipHeader = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-Fendetro-Skip";
		private static readonly SynchronizationContext UiContext = StartUiThread();
		private bool _unloaded;

		private static SynchronizationContext StartUiThread()
		{
			// Mono reads the registry's place once, at its first use.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Tool.TempDir());
			SynchronizationContext context = null;
			var ready = new ManualResetEventSlim();
			var thread = new Thread(() =>
			{
				SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
				ready.Set();
				System.Windows.Forms.Application.Run();
			}) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.Wait();
			return context;
		}

		/// <summary>Replaces the add-in's settings (HKLM\SOFTWARE\Fendetro\epdlp\config).</summary>
		internal static void Configure(params (string Name, object Value)[] values)
		{
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Fendetro\epdlp\config", false);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Fendetro\epdlp\config"))
			{
				foreach (var (name, value) in values)
				{
					key.SetValue(name, value);
				}
			}
		}

		internal OutlookSession(params (string Name, object Value)[] settings)
		{
			Configure(settings);
			AddIn = Ui(() => OutlookHost.Load(App, (factory, services) => new ThisAddIn(factory, services)));
		}

		internal Outlook.Application App { get; } = new Outlook.Application();
		internal ThisAddIn AddIn { get; }

		internal T Ui<T>(Func<T> f)
		{
			T result = default(T);
			UiContext.Send(_ => result = f(), null);
			return result;
		}

		internal T Item<T>(string to, string body = "text", string subject = "subject") where T : ItemBase
		{
			var item = (T)Activator.CreateInstance(typeof(T), App);
			foreach (string address in to.Split(','))
			{
				item.Recipients.Add(new Recipient(new AddressEntry { Address = address }));
			}

			item.Subject = subject;
			item.Body = body;
			return item;
		}

		/// <summary>Sends on the UI thread, as the user's click does.</summary>
		internal T Send<T>(T item) where T : ItemBase => Ui(() =>
		{
			item.Send();
			return item;
		});

		internal bool Until(Func<bool> condition, int seconds = 15)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!Ui(condition))
			{
				if (DateTime.Now > end)
				{
					return false;
				}

				Thread.Sleep(100);
			}

			return true;
		}

		internal static string Token(ItemBase item)
		{
			try
			{
				return (string)item.PropertyAccessor.GetProperty(SkipHeader);
			}
			catch (COMException)
			{
				return null;
			}
		}

		internal T[] Open<T>() where T : Form => Ui(() => System.Windows.Forms.Application.OpenForms.OfType<T>().ToArray());

		internal object Field(string name) =>
			typeof(ThisAddIn).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AddIn);

		/// <summary>Unloads the add-in as Outlook does when it closes.</summary>
		internal void Unload() => Ui(() =>
		{
			if (!_unloaded)
			{
				OutlookHost.Unload(AddIn);
			}

			return _unloaded = true;
		});

		public void Dispose() => Unload();
	}

	/// <summary>
	/// Serves the agent's pipe in the test: records each request (path, application, item type,
	/// Bcc) and answers with the reply the test gives, once the gate is open; a null reply never
	/// comes. Dispose closes every pipe.
	/// </summary>
	internal sealed class FakeAgent : IDisposable
	{
		private readonly Func<string[], string> _reply;
		private readonly List<NamedPipeServerStream> _pipes = new List<NamedPipeServerStream>();
		private readonly Thread _thread;
		private volatile bool _stopped;

		internal FakeAgent(Func<string[], string> reply, bool gated = false)
		{
			_reply = reply;
			Gate = new ManualResetEventSlim(!gated);
			_thread = new Thread(() =>
			{
				while (true)
				{
					var pipe = new NamedPipeServerStream(EPDLP_IPC.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
					pipe.WaitForConnection();
					if (_stopped)
					{
						pipe.Dispose();
						return;
					}

					ThreadPool.QueueUserWorkItem(_ => Serve(pipe));
				}
			});
			_thread.Start();
		}

		internal ManualResetEventSlim Gate { get; }
		internal List<string[]> Requests { get; } = new List<string[]>();

		private void Serve(NamedPipeServerStream pipe)
		{
			lock (_pipes)
			{
				_pipes.Add(pipe);
			}

			try
			{
				var reader = new StreamReader(pipe);
				string[] request = { reader.ReadLine(), reader.ReadLine(), reader.ReadLine(), reader.ReadLine() };
				lock (Requests)
				{
					Requests.Add(request);
				}

				Gate.Wait();
				string reply = _reply(request);
				if (reply != null)
				{
					var writer = new StreamWriter(pipe);
					writer.WriteLine(reply);
					writer.Flush();
					pipe.Dispose();
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
				// Closed by Dispose.
			}
		}

		public void Dispose()
		{
			_stopped = true;
			using (var client = new NamedPipeClientStream(".", EPDLP_IPC.PipeName))
			{
				client.Connect(1000);
			}

			_thread.Join();
			Gate.Set();
			lock (_pipes)
			{
				_pipes.ForEach(p => p.Dispose());
			}
		}
	}
}
