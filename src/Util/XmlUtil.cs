using System.IO;
using System.Xml;

namespace Pelvevel.Diff.Util
{
	/// <summary>
	/// Reads settings nodes and builds the string elements ("s" with a name "n") as XML text.
	/// </summary>
	public sealed class XmlUtil
	{
		private XmlUtil() {}

		/// <summary>
		/// The trimmed text of a node, or null for a null node.
		/// </summary>
		public static string GetNodeValue(XmlNode node)
		{
			return (node == null) ? null : node.InnerText.Trim();
		}

		/// <summary>
		/// The value of the named attribute, or null when the node has none.
		/// </summary>
		public static string GetAttributeValue(XmlNode node, string attributeName)
		{
			XmlAttribute attribute = (node.Attributes == null) ? null : node.Attributes[attributeName];
			return (attribute == null) ? null : attribute.Value;
		}

		/// <summary>
		/// The name ("n") of an element, or an empty string.
		/// </summary>
		public static string GetNameAttr(XmlElement element)
		{
			return element.GetAttribute("n");
		}

		/// <summary>
		/// &lt;s n="name"&gt;value&lt;/s&gt;, escaped; a null value gives an empty element.
		/// </summary>
		public static string MakeNamedStringElement(string name, string value)
		{
			return MakeStringElement(name, value, null);
		}

		/// <summary>
		/// &lt;s n="name" error="error"/&gt;, escaped.
		/// </summary>
		public static string MakeNamedStringErrorElement(string name, string error)
		{
			return MakeStringElement(name, null, error);
		}

		private static string MakeStringElement(string name, string value, string error)
		{
			StringWriter text = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(text);
			writer.WriteStartElement("s");
			writer.WriteAttributeString("n", name);
			if (error != null)
			{
				writer.WriteAttributeString("error", error);
			}
			if (value != null)
			{
				writer.WriteString(value);
			}
			writer.WriteEndElement();
			writer.Flush();
			return text.ToString();
		}
	}
}
