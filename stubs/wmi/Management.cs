// Part of the WMI stand-in (not the product's code): the System.Management members that
// 002_devicecontrol calls, over the same repository and WQL engine as the CIM part.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WmiStandIn;

namespace System.Management
{
	public class ManagementException : Exception
	{
		public ManagementException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}

	public class ManagementBaseObject : IDisposable
	{
		internal ManagementBaseObject(WmiObject obj) => Object = obj;

		internal WmiObject Object { get; }

		/// <summary>
		/// There is no setter, so values cannot be written into an object here, such as method
		/// in-parameters, as the real indexer allows.
		/// </summary>
		public object this[string propertyName] => GetPropertyValue(propertyName);

		/// <summary>Embedded objects (an event's TargetInstance) come back as objects too.</summary>
		public object GetPropertyValue(string propertyName)
		{
			WmiProperty property = Object.Find(propertyName) ?? throw new ManagementException("Not found: " + propertyName);
			return property.Value is WmiObject embedded ? new ManagementBaseObject(embedded) : property.Value;
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(WmiObject obj) : base(obj)
		{
		}

		/// <summary>
		/// Every method name gets an empty parameters object; the real call returns the method's
		/// declared in-parameters and fails for an unknown method.
		/// </summary>
		public ManagementBaseObject GetMethodParameters(string methodName) =>
			new ManagementBaseObject(new WmiObject(Object.Namespace, "__PARAMETERS"));

		/// <summary>
		/// Win32_PnPEntity.Enable enables the device (ConfigManagerErrorCode 0), written back to the
		/// repository file.
		/// </summary>
		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			if (!(Object.ClassName.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase)
			      && methodName.Equals("Enable", StringComparison.OrdinalIgnoreCase)))
			{
				throw new ManagementException("Method not supported by the stand-in: " + Object.ClassName + "." + methodName);
			}

			WmiRepository repository = WmiRepository.Load();
			WmiObject current = repository.Instances(Object.Namespace, Object.ClassName)
				.FirstOrDefault(o => o.RelativePath == Object.RelativePath) ?? throw new ManagementException("Not found");
			current.Set("ConfigManagerErrorCode", 0u, "uint32");
			repository.Save();
			var result = new WmiObject(Object.Namespace, "__PARAMETERS");
			result.Properties.Add(new WmiProperty("ReturnValue", 0u));
			return new ManagementBaseObject(result);
		}
	}

	public class ManagementNamedValueCollection
	{
	}

	public class InvokeMethodOptions
	{
		/// <summary>
		/// Both arguments are dropped; the real class keeps them as Context and Timeout.
		/// </summary>
		public InvokeMethodOptions(ManagementNamedValueCollection context, TimeSpan timeout)
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> _objects;

		internal ManagementObjectCollection(IEnumerable<WmiObject> objects) =>
			_objects = objects.Select(o => new ManagementObject(o)).ToList();

		public int Count => _objects.Count;

		public IEnumerator GetEnumerator() => _objects.GetEnumerator();

		public void Dispose()
		{
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string _scope;
		private readonly string _query;

		public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
		{
		}

		public ManagementObjectSearcher(string scope, string queryString)
		{
			_scope = scope;
			_query = queryString;
		}

		public ManagementObjectCollection Get()
		{
			try
			{
				return new ManagementObjectCollection(Wql.Execute(WmiRepository.Load(), _scope, _query));
			}
			catch (WqlException e)
			{
				throw new ManagementException(e.Message, e);
			}
		}

		public void Dispose()
		{
		}
	}
}
