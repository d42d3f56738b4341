// Stand-in for the Windows event log's export (not the product's code), compiled into
// epdlp-collect off Windows: Mono declares these types but does not implement them. A channel's
// events are read from $EVENTLOG_DIR/<channel>.xml, <Events><Event><System><TimeCreated
// SystemTime="..."/></System>...</Event></Events>; a missing channel exports as an empty log.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
	public enum PathType
	{
		LogName = 1,
		FilePath = 2,
	}

	public class EventLogSession
	{
		/// <summary>
		/// Writes the events of the channel (or log file) that match the query's
		/// timediff(@SystemTime) &lt; N filter, in milliseconds, to the target file.
		/// </summary>
		public void ExportLog(string path, PathType pathType, string query, string targetFilePath)
		{
			string source = pathType == PathType.FilePath
				? path
				: Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_DIR") ?? "", path + ".xml");
			var events = File.Exists(source) ? XDocument.Load(source).Root.Elements("Event") : Enumerable.Empty<XElement>();

			Match filter = Regex.Match(query ?? "", @"timediff\(@SystemTime\)\s*(<=?)\s*(\d+)");
			if (filter.Success)
			{
				double limit = double.Parse(filter.Groups[2].Value, CultureInfo.InvariantCulture);
				bool inclusive = filter.Groups[1].Value == "<=";
				events = events.Where(e =>
				{
					string time = (string)e.Element("System")?.Element("TimeCreated")?.Attribute("SystemTime");
					if (time == null)
					{
						return false;
					}

					double age = (DateTime.UtcNow - DateTime.Parse(time, CultureInfo.InvariantCulture,
						DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)).TotalMilliseconds;
					return inclusive ? age <= limit : age < limit;
				});
			}

			new XDocument(new XElement("Events", events)).Save(targetFilePath);
		}
	}
}
