// Part of the WMI stand-in (not the product's code): WMI event queries over the repository file.
// A watcher polls the file at the query's WITHIN interval (1 s without one) and raises
// __InstanceCreationEvent, __InstanceDeletionEvent and __InstanceModificationEvent for instances
// that appeared, went or changed (told apart by their key properties), and
// Win32_VolumeChangeEvent (EventType 2 arrival, 3 removal) when a Win32_Volume's drive letter
// appears or goes. Events that the query's WHERE clause rejects are dropped.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WmiStandIn;

namespace System.Management
{
	public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

	public class EventArrivedEventArgs : EventArgs
	{
		internal EventArrivedEventArgs(ManagementBaseObject newEvent) => NewEvent = newEvent;

		public ManagementBaseObject NewEvent { get; }
	}

	public class ManagementEventWatcher : IDisposable
	{
		private readonly string _scope;
		private readonly WqlQuery _query;
		private Thread _thread;
		private ManualResetEvent _stop;

		public ManagementEventWatcher(string query) : this(@"root\cimv2", query)
		{
		}

		public ManagementEventWatcher(string scope, string query)
		{
			_scope = scope;
			try
			{
				_query = Wql.Parse(query);
			}
			catch (WqlException e)
			{
				throw new ManagementException(e.Message, e);
			}
		}

		public event EventArrivedEventHandler EventArrived;

		public void Start()
		{
			if (_thread != null)
			{
				return;
			}

			Dictionary<string, WmiObject> snapshot = Snapshot();
			var stop = _stop = new ManualResetEvent(false);
			int interval = (int)(1000 * (_query.WithinSeconds > 0 ? _query.WithinSeconds : 1));
			_thread = new Thread(() =>
			{
				while (!stop.WaitOne(interval))
				{
					Dictionary<string, WmiObject> current = Snapshot();
					// Only events of exactly the queried class pass, so a query on
					// __InstanceOperationEvent gets none here, where real WMI delivers all three
					// instance events for it.
					foreach (WmiObject e in Changes(snapshot, current)
						.Where(e => e.ClassName.Equals(_query.ClassName, StringComparison.OrdinalIgnoreCase) && Wql.Matches(_query.Where, e)))
					{
						if (stop.WaitOne(0))
						{
							return;
						}

						EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(e)));
					}

					snapshot = current;
				}
			}) { IsBackground = true, Name = "WMI event watcher" };
			_thread.Start();
		}

		public void Stop()
		{
			Thread thread = _thread;
			_thread = null;
			_stop?.Set();
			if (thread != null && thread != Thread.CurrentThread)
			{
				thread.Join();
			}
		}

		public void Dispose() => Stop();

		private Dictionary<string, WmiObject> Snapshot()
		{
			var snapshot = new Dictionary<string, WmiObject>(StringComparer.OrdinalIgnoreCase);
			foreach (WmiObject obj in WmiRepository.Load().Instances(_scope))
			{
				snapshot[obj.RelativePath] = obj;
			}

			return snapshot;
		}

		private IEnumerable<WmiObject> Changes(Dictionary<string, WmiObject> before, Dictionary<string, WmiObject> after)
		{
			string eventClass = _query.ClassName;
			if (eventClass.Equals("Win32_VolumeChangeEvent", StringComparison.OrdinalIgnoreCase))
			{
				HashSet<string> Letters(Dictionary<string, WmiObject> s) => new HashSet<string>(
					s.Values.Where(o => o.ClassName.Equals("Win32_Volume", StringComparison.OrdinalIgnoreCase))
						.Select(o => o["DriveLetter"] as string).Where(l => !string.IsNullOrEmpty(l)),
					StringComparer.OrdinalIgnoreCase);

				// EventType 1 (configuration changed) and 4 (docking), which the real class
				// defines, are never raised.
				HashSet<string> old = Letters(before), now = Letters(after);
				foreach (string letter in now.Except(old))
				{
					yield return Event(eventClass, ("EventType", (ushort)2), ("DriveName", letter));
				}

				foreach (string letter in old.Except(now))
				{
					yield return Event(eventClass, ("EventType", (ushort)3), ("DriveName", letter));
				}

				yield break;
			}

			foreach (var pair in after)
			{
				if (!before.TryGetValue(pair.Key, out WmiObject previous))
				{
					yield return Event("__InstanceCreationEvent", ("TargetInstance", pair.Value));
				}
				else if (previous.Signature != pair.Value.Signature)
				{
					yield return Event("__InstanceModificationEvent", ("TargetInstance", pair.Value), ("PreviousInstance", previous));
				}
			}

			foreach (var pair in before.Where(p => !after.ContainsKey(p.Key)))
			{
				yield return Event("__InstanceDeletionEvent", ("TargetInstance", pair.Value));
			}
		}

		/// <summary>
		/// Events carry only the given properties, without the TIME_CREATED that real WMI events
		/// have.
		/// </summary>
		private WmiObject Event(string className, params (string Name, object Value)[] properties)
		{
			var e = new WmiObject(_scope, className);
			e.Properties.AddRange(properties.Select(p => new WmiProperty(p.Name, p.Value)));
			return e;
		}
	}
}
