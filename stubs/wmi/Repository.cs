// Stand-in for the Windows WMI service (not the product's code): instances are read from a
// repository XML file instead of the live system. Path: $WMI_REPOSITORY, else repository.xml
// beside this assembly. Layout:
//   <repository><namespace name="root\cimv2">
//     <Win32_Process><Handle key="true">1234</Handle><ProcessId type="uint32">1234</ProcessId></Win32_Process>
//   </namespace></repository>
// A property's type attribute is string (default), boolean, uint8..uint64, sint8..sint64, real64,
// or ref (an object path); a "[]" suffix makes an array of <v> elements. key="true" marks the
// properties that identify an instance.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WmiStandIn
{
	/// <summary>One WMI object: an instance from the repository or an event built from them.</summary>
	internal sealed class WmiObject
	{
		internal WmiObject(string ns, string className, XElement source = null)
		{
			Namespace = ns;
			ClassName = className;
			Source = source;
		}

		internal string Namespace { get; }
		internal string ClassName { get; }
		internal XElement Source { get; }
		internal List<WmiProperty> Properties { get; } = new List<WmiProperty>();

		internal WmiProperty Find(string name) =>
			Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

		internal object this[string name] => Find(name)?.Value;

		internal IEnumerable<WmiProperty> Keys => Properties.Where(p => p.IsKey);

		/// <summary>The relative path WMI gives the instance, e.g. Win32_Process.Handle="1234".</summary>
		internal string RelativePath =>
			ClassName + (Keys.Any()
				? "." + string.Join(",", Keys.Select(k => k.Name + "=\"" + Convert.ToString(k.Value, CultureInfo.InvariantCulture)
					.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))
				: "=@");

		/// <summary>Identity and contents as one text, to tell changed instances apart.</summary>
		internal string Signature =>
			string.Join("\n", Properties.Select(p => p.Name + "=" + Wql.Text(p.Value)));

		/// <summary>Sets a property in the repository document that the instance was read from.</summary>
		internal void Set(string name, object value, string type)
		{
			XElement element = Source.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (element == null)
			{
				Source.Add(element = new XElement(name));
			}

			element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
			element.SetAttributeValue("type", type);
		}

		internal WmiObject Project(ICollection<string> names)
		{
			if (names == null)
			{
				return this;
			}

			var copy = new WmiObject(Namespace, ClassName, Source);
			copy.Properties.AddRange(Properties.Where(p => p.IsKey || names.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
			return copy;
		}
	}

	internal sealed class WmiProperty
	{
		internal WmiProperty(string name, object value, bool isKey = false, bool isReference = false)
		{
			Name = name;
			Value = value;
			IsKey = isKey;
			IsReference = isReference;
		}

		internal string Name { get; }
		internal object Value { get; }
		internal bool IsKey { get; }
		internal bool IsReference { get; }
	}

	/// <summary>A snapshot of the repository file.</summary>
	internal sealed class WmiRepository
	{
		private readonly XDocument _document;

		private WmiRepository(string path, XDocument document)
		{
			FilePath = path;
			_document = document;
		}

		internal string FilePath { get; }

		internal static string DefaultPath =>
			Environment.GetEnvironmentVariable("WMI_REPOSITORY") is string path && path.Length > 0
				? path
				: Path.Combine(Path.GetDirectoryName(typeof(WmiRepository).Assembly.Location), "repository.xml");

		/// <summary>Reads the file anew, so that every query sees its current contents.</summary>
		internal static WmiRepository Load()
		{
			string path = DefaultPath;
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					return new WmiRepository(path, XDocument.Load(path));
				}
				catch (Exception e) when (attempt < 20 && (e is IOException || e is System.Xml.XmlException))
				{
					// The file may be in the middle of being rewritten by another process.
					System.Threading.Thread.Sleep(50);
				}
			}
		}

		internal IEnumerable<WmiObject> Instances(string ns, string className = null) =>
			_document.Root.Elements("namespace")
				.Where(n => string.Equals((string)n.Attribute("name"), ns, StringComparison.OrdinalIgnoreCase))
				.Elements()
				.Where(e => className == null || string.Equals(e.Name.LocalName, className, StringComparison.OrdinalIgnoreCase))
				.Select(e => Parse(ns, e));

		internal void Save() => _document.Save(FilePath);

		private static WmiObject Parse(string ns, XElement element)
		{
			var obj = new WmiObject(ns, element.Name.LocalName, element);
			foreach (XElement p in element.Elements())
			{
				string type = ((string)p.Attribute("type") ?? "string").ToLowerInvariant();
				object value = type.EndsWith("[]")
					? ParseArray(type.Substring(0, type.Length - 2), p.Elements("v").Select(v => v.Value).ToList())
					: ParseScalar(type, p.Value);
				obj.Properties.Add(new WmiProperty(p.Name.LocalName, value, (bool?)p.Attribute("key") ?? false, type == "ref"));
			}

			return obj;
		}

		private static Array ParseArray(string type, List<string> items)
		{
			object[] values = items.Select(i => ParseScalar(type, i)).ToArray();
			Type elementType = values.Length > 0 ? values[0].GetType() : typeof(string);
			Array array = Array.CreateInstance(elementType, values.Length);
			Array.Copy(values, array, values.Length);
			return array;
		}

		private static object ParseScalar(string type, string text)
		{
			var c = CultureInfo.InvariantCulture;
			switch (type)
			{
				case "boolean": return bool.Parse(text.Trim());
				case "uint8": return byte.Parse(text, c);
				case "uint16": return ushort.Parse(text, c);
				case "uint32": return uint.Parse(text, c);
				case "uint64": return ulong.Parse(text, c);
				case "sint8": return sbyte.Parse(text, c);
				case "sint16": return short.Parse(text, c);
				case "sint32": return int.Parse(text, c);
				case "sint64": return long.Parse(text, c);
				case "real64": return double.Parse(text, c);
				default: return text;
			}
		}
	}
}
