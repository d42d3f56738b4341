// Stand-in for Outlook's object model (not the product's code): only the members that the add-in
// calls, with items that a host program creates and sends. Send() raises Application.ItemSend
// and, when no handler cancels it, marks the item sent; the properties set on it are kept.
// Windows have no handles here (Inspector and Explorer are plain objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

	public enum OlMailRecipientType
	{
		olOriginator = 0,
		olTo = 1,
		olCC = 2,
		olBCC = 3,
	}

	public enum OlAddressEntryUserType
	{
		olExchangeUserAddressEntry = 0,
		olExchangeDistributionListAddressEntry = 1,
		olOutlookDistributionListAddressEntry = 11,
		olSmtpAddressEntry = 30,
	}

	public class Application
	{
		private readonly Explorer _explorer = new Explorer();

		public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

		public string Version { get; set; } = "16.0.0.0";

		public NameSpace Session { get; } = new NameSpace();

		public Explorer ActiveExplorer() => _explorer;

		/// <summary>True when no handler cancelled the send.</summary>
		internal bool RaiseItemSend(object item)
		{
			bool cancel = false;
			ItemSend?.Invoke(item, ref cancel);
			return !cancel;
		}
	}

	public class NameSpace
	{
		public Recipient CurrentUser { get; set; }
	}

	public class Explorer
	{
	}

	public class Inspector
	{
	}

	/// <summary>Named properties of an item or recipient; a missing one throws, as in Outlook.</summary>
	public class PropertyAccessor
	{
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object GetProperty(string SchemaName)
		{
			lock (_values)
			{
				return _values.TryGetValue(SchemaName, out object value)
					? value
					: throw new COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.");
			}
		}

		public void SetProperty(string SchemaName, object Value)
		{
			lock (_values)
			{
				_values[SchemaName] = Value;
			}
		}
	}

	public class AddressEntry
	{
		public string Address { get; set; }
		public string Name { get; set; }
		public OlAddressEntryUserType AddressEntryUserType { get; set; } = OlAddressEntryUserType.olSmtpAddressEntry;
		public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

		/// <summary>A distribution list's members; null for other entries.</summary>
		public AddressEntries Members { get; set; }
	}

	public class AddressEntries : IEnumerable
	{
		private readonly List<AddressEntry> _entries;

		public AddressEntries(params AddressEntry[] entries) => _entries = new List<AddressEntry>(entries);

		public int Count => _entries.Count;

		public IEnumerator GetEnumerator() => _entries.GetEnumerator();
	}

	public class Recipient
	{
		public Recipient(AddressEntry entry, OlMailRecipientType type = OlMailRecipientType.olTo)
		{
			AddressEntry = entry;
			Type = (int)type;
		}

		public string Address => AddressEntry.Address;
		public string Name => AddressEntry.Name ?? AddressEntry.Address;
		public int Type { get; }
		public AddressEntry AddressEntry { get; }
		public PropertyAccessor PropertyAccessor => AddressEntry.PropertyAccessor;
	}

	public class Recipients : IEnumerable
	{
		private readonly List<Recipient> _recipients = new List<Recipient>();

		public int Count => _recipients.Count;

		public Recipient Add(Recipient recipient)
		{
			_recipients.Add(recipient);
			return recipient;
		}

		public IEnumerator GetEnumerator() => _recipients.GetEnumerator();
	}

	/// <summary>An attached file, read from disk when it is saved.</summary>
	public class Attachment
	{
		private readonly string _source;

		public Attachment(string source) => _source = source;

		public string FileName => Path.GetFileName(_source);
		public int Size => (int)new FileInfo(_source).Length;

		public void SaveAsFile(string Path) => File.Copy(_source, Path, true);
	}

	public class Attachments : IEnumerable
	{
		private readonly List<Attachment> _attachments = new List<Attachment>();

		public int Count => _attachments.Count;

		public Attachment Add(object Source)
		{
			var attachment = new Attachment((string)Source);
			_attachments.Add(attachment);
			return attachment;
		}

		public IEnumerator GetEnumerator() => _attachments.GetEnumerator();
	}

	/// <summary>What the four item types share here.</summary>
	public abstract class ItemBase
	{
		private readonly Application _application;
		private DateTime _modified = DateTime.Now;

		protected ItemBase(Application application) => _application = application;

		public string Subject { get; set; }
		public string Body { get; set; }
		public Recipients Recipients { get; } = new Recipients();
		public Attachments Attachments { get; } = new Attachments();
		public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
		public Inspector GetInspector => new Inspector();
		public bool Sent { get; private set; }

		public DateTime LastModificationTime
		{
			get
			{
				lock (this)
				{
					return _modified;
				}
			}
		}

		/// <summary>Saving stamps a new modification time, always later than the last.</summary>
		public void Save()
		{
			lock (this)
			{
				_modified = new DateTime(Math.Max(DateTime.Now.Ticks, _modified.Ticks + 1));
			}
		}

		public void Display()
		{
		}

		public void Send()
		{
			if (Sent)
			{
				throw new COMException("The item has been moved or deleted.");
			}

			if (_application.RaiseItemSend(this))
			{
				Sent = true;
			}
		}
	}

	public class MailItem : ItemBase
	{
		public MailItem(Application application) : base(application)
		{
		}
	}

	public class SharingItem : ItemBase
	{
		public SharingItem(Application application) : base(application)
		{
		}
	}

	public class MeetingItem : ItemBase
	{
		public MeetingItem(Application application) : base(application)
		{
		}
	}

	public class TaskItem : ItemBase
	{
		public TaskItem(Application application) : base(application)
		{
		}
	}
}
