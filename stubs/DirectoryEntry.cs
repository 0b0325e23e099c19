// Stand-in for ADSI's IIS provider behind System.DirectoryServices.DirectoryEntry, which under
// Mono knows only LDAP. It reads the IIS metabase from %windir%\System32\inetsrv\MetaBase.xml in
// IIS 6's own shape: each element with a Location ("/LM/W3SVC/1/ROOT") is an entry whose class is
// the element's name and whose properties are its other attributes, with the values as ADSI gives
// them and a multi-value one a line. "IIS://machine/W3SVC/1" is the entry at /LM/W3SVC/1; a path
// that isn't there throws COMException, as does a property the entry doesn't set. The collector
// builds against it in place of the framework's System.DirectoryServices.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		private const int kPathNotFound = unchecked((int)0x80070003);
		private const int kPropertyNotFound = unchecked((int)0x80005006);
		private readonly XmlElement itsElement;

		public DirectoryEntry(string path)
		{
			string location = "/LM" + path.Substring(path.IndexOf('/', "IIS://".Length));
			XmlDocument metabase = new XmlDocument();
			try
			{
				metabase.Load(Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\MetaBase.xml"));
			}
			catch (IO.IOException e)
			{
				throw new COMException(e.Message, kPathNotFound);
			}
			foreach (XmlElement entry in metabase.SelectNodes("//*[@Location]"))
			{
				if (string.Equals(entry.GetAttribute("Location").TrimEnd('/'), location.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
				{
					itsElement = entry;
				}
			}
			if (itsElement == null)
			{
				throw new COMException("The system cannot find the path specified: " + path, kPathNotFound);
			}
		}

		private DirectoryEntry(XmlElement element)
		{
			itsElement = element;
		}

		private string Location
		{
			get { return itsElement.GetAttribute("Location").TrimEnd('/'); }
		}

		public string Name
		{
			get { return Location.Substring(Location.LastIndexOf('/') + 1); }
		}

		public string SchemaClassName
		{
			get { return itsElement.LocalName; }
		}

		/// <summary>
		/// The entries one level below this one, in the metabase's order.
		/// </summary>
		public IEnumerable<DirectoryEntry> Children
		{
			get
			{
				foreach (XmlElement entry in itsElement.OwnerDocument.SelectNodes("//*[@Location]"))
				{
					string location = entry.GetAttribute("Location").TrimEnd('/');
					if (location.StartsWith(Location + "/", StringComparison.OrdinalIgnoreCase) && location.IndexOf('/', Location.Length + 1) < 0)
					{
						yield return new DirectoryEntry(entry);
					}
				}
			}
		}

		public PropertyCollection Properties
		{
			get { return new PropertyCollection(itsElement); }
		}

		/// <summary>
		/// Nothing to release: the entry holds no COM object, only its element of the metabase.
		/// </summary>
		public void Dispose()
		{
		}

		internal static COMException PropertyNotFound(string name)
		{
			return new COMException("The directory property cannot be found in the cache: " + name, kPropertyNotFound);
		}
	}

	public class PropertyCollection
	{
		private readonly XmlElement itsElement;

		internal PropertyCollection(XmlElement element)
		{
			itsElement = element;
		}

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				foreach (XmlAttribute attribute in itsElement.Attributes)
				{
					if (string.Equals(attribute.Name, propertyName, StringComparison.OrdinalIgnoreCase))
					{
						return new PropertyValueCollection(attribute.Value);
					}
				}
				throw DirectoryEntry.PropertyNotFound(propertyName);
			}
		}
	}

	/// <summary>
	/// A property's values: one a line of the attribute.
	/// </summary>
	public class PropertyValueCollection
	{
		private readonly List<string> itsValues = new List<string>();

		internal PropertyValueCollection(string text)
		{
			foreach (string line in text.Split('\n'))
			{
				if (line.Trim().Length > 0)
				{
					itsValues.Add(line.Trim());
				}
			}
		}

		public int Count
		{
			get { return itsValues.Count; }
		}

		public object this[int index]
		{
			get { return itsValues[index]; }
		}
	}
}
