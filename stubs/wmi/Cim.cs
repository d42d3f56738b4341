// Part of the WMI stand-in (not the product's code): the Microsoft.Management.Infrastructure
// members that epdlp-collect calls, answered from the repository file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WmiStandIn;

namespace Microsoft.Management.Infrastructure
{
	public class CimException : Exception
	{
		public CimException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}

	public class CimProperty
	{
		internal CimProperty(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public object Value { get; }
	}

	public class CimKeyedCollection<T> : IEnumerable<T> where T : CimProperty
	{
		private readonly List<T> _items;

		internal CimKeyedCollection(IEnumerable<T> items) => _items = items.ToList();

		public T this[string key] =>
			_items.FirstOrDefault(i => string.Equals(i.Name, key, StringComparison.OrdinalIgnoreCase));

		public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class CimInstance
	{
		private readonly WmiObject _object;

		internal CimInstance(WmiObject obj)
		{
			_object = obj;
			CimInstanceProperties = new CimKeyedCollection<CimProperty>(
				obj.Properties.Select(p => new CimProperty(p.Name, p.Value)));
		}

		public CimKeyedCollection<CimProperty> CimInstanceProperties { get; }

		/// <summary>The class and its key, e.g. Win32_Process (Handle = "1234").</summary>
		public override string ToString() =>
			_object.ClassName + " (" + string.Join(", ", _object.Keys.Select(k => k.Name + " = \"" + k.Value + "\"")) + ")";
	}

	public class CimSession : IDisposable
	{
		private CimSession()
		{
		}

		/// <summary>Only the local computer (null) is served.</summary>
		public static CimSession Create(string computerName) => new CimSession();

		/// <summary>
		/// Only elements named exactly after the class are read, so an unknown class simply yields
		/// nothing; real WMI throws for an unknown class and also returns instances of its
		/// subclasses.
		/// </summary>
		public IEnumerable<CimInstance> EnumerateInstances(string namespaceName, string className)
		{
			foreach (WmiObject obj in Run(() => WmiRepository.Load().Instances(namespaceName, className).ToList()))
			{
				yield return new CimInstance(obj);
			}
		}

		/// <summary>Runs lazily, as the real session does: errors surface while enumerating.</summary>
		public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression)
		{
			if (!string.Equals(queryDialect, "wql", StringComparison.OrdinalIgnoreCase))
			{
				throw new CimException("Unsupported query dialect " + queryDialect);
			}

			foreach (WmiObject obj in Run(() => Wql.Execute(WmiRepository.Load(), namespaceName, queryExpression)))
			{
				yield return new CimInstance(obj);
			}
		}

		private static List<WmiObject> Run(Func<List<WmiObject>> query)
		{
			try
			{
				return query();
			}
			catch (Exception e) when (!(e is CimException))
			{
				throw new CimException(e.Message, e);
			}
		}

		/// <summary>
		/// Nothing is released here; the real session closes its connection to the WMI service.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
