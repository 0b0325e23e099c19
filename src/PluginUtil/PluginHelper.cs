using System.Xml;

namespace Pelvevel.Diff.PluginUtil
{
	/// <summary>
	/// Writes the snapshot's data elements, into an XmlElement or through an XmlTextWriter:
	/// a subcategory "c" (name "n", search terms "k", value "v"), a string "s" (name "n",
	/// search terms "k", the value as text), a list "l" of items "i", and "error" attributes.
	/// The data schema (DataValidator) describes exactly these.
	/// </summary>
	public sealed class PluginHelper
	{
		private PluginHelper() {}

		public static XmlElement AppendSubCategoryNode(string name, XmlElement parent)
		{
			return AppendSubCategoryNode(name, null, null, parent);
		}

		/// <summary>
		/// Search terms and value are left out when null.
		/// </summary>
		public static XmlElement AppendSubCategoryNode(string name, string searchTerms, string value, XmlElement parent)
		{
			XmlElement node = AppendNamedElement("c", name, searchTerms, parent);
			if (value != null)
			{
				node.SetAttribute("v", value);
			}
			return node;
		}

		/// <summary>
		/// The first subcategory of parent with this name, or a new one.
		/// </summary>
		public static XmlElement FindOrCreateSubCategory(string name, string searchTerms, string value, XmlElement parent)
		{
			foreach (XmlNode child in parent.ChildNodes)
			{
				XmlElement element = child as XmlElement;
				if (element != null && element.Name == "c" && element.GetAttribute("n") == name)
				{
					return element;
				}
			}
			return AppendSubCategoryNode(name, searchTerms, value, parent);
		}

		public static XmlElement AppendCategoryNodeWithError(string name, string error, XmlElement parent)
		{
			XmlElement node = AppendSubCategoryNode(name, parent);
			AppendErrorAttribute(error, node);
			return node;
		}

		public static void AppendErrorAttribute(string error, XmlElement node)
		{
			node.SetAttribute("error", error);
		}

		public static XmlElement AppendStringData(string name, string value, XmlElement parent)
		{
			return AppendStringData(name, value, null, parent);
		}

		/// <summary>
		/// A null value gives an empty string element.
		/// </summary>
		public static XmlElement AppendStringData(string name, string value, string searchTerms, XmlElement parent)
		{
			XmlElement node = AppendNamedElement("s", name, searchTerms, parent);
			if (value != null)
			{
				node.InnerText = value;
			}
			return node;
		}

		/// <summary>
		/// Where parent already has a string element of this name, another value is added to it
		/// after a comma; otherwise a new string element is appended.
		/// </summary>
		public static void AppendToExistingStringData(string name, string value, XmlElement parent)
		{
			foreach (XmlNode child in parent.ChildNodes)
			{
				XmlElement element = child as XmlElement;
				if (element != null && element.Name == "s" && element.GetAttribute("n") == name)
				{
					if (value != null && element.InnerText != value)
					{
						element.InnerText = element.InnerText + ", " + value;
					}
					return;
				}
			}
			AppendStringData(name, value, parent);
		}

		public static XmlElement AppendListData(string name, string[] values, XmlElement parent)
		{
			return AppendListData(name, values, null, parent);
		}

		public static XmlElement AppendListData(string name, string[] values, string searchTerms, XmlElement parent)
		{
			XmlElement node = AppendNamedElement("l", name, searchTerms, parent);
			foreach (string value in values)
			{
				node.AppendChild(parent.OwnerDocument.CreateElement("i")).InnerText = value;
			}
			return node;
		}

		private static XmlElement AppendNamedElement(string tag, string name, string searchTerms, XmlElement parent)
		{
			XmlElement node = parent.OwnerDocument.CreateElement(tag);
			node.SetAttribute("n", name);
			if (searchTerms != null)
			{
				node.SetAttribute("k", searchTerms);
			}
			return (XmlElement)parent.AppendChild(node);
		}

		/// <summary>
		/// Opens a subcategory; every call needs its EndSubCategoryNode.
		/// </summary>
		public static void StartSubCategoryNode(string name, XmlTextWriter writer)
		{
			writer.WriteStartElement("c");
			writer.WriteAttributeString("n", name);
		}

		public static void EndSubCategoryNode(XmlTextWriter writer)
		{
			writer.WriteEndElement();
		}

		public static void AppendCategoryNodeWithError(string name, string error, XmlTextWriter writer)
		{
			StartSubCategoryNode(name, writer);
			writer.WriteAttributeString("error", error);
			EndSubCategoryNode(writer);
		}

		public static void AppendStringData(string name, string value, XmlTextWriter writer)
		{
			writer.WriteStartElement("s");
			writer.WriteAttributeString("n", name);
			if (value != null)
			{
				writer.WriteString(value);
			}
			writer.WriteEndElement();
		}
	}
}
