using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Pelvevel.Diff.DataValidator
{
	/// <summary>
	/// Checks one category element against the embedded data schema (PluginData.xsd).
	/// </summary>
	public class XmlDataValidator
	{
		private static readonly XmlSchemaSet itsSchemas = LoadSchemas();

		private static XmlSchemaSet LoadSchemas()
		{
			XmlSchemaSet schemas = new XmlSchemaSet();
			using (Stream xsd = typeof(XmlDataValidator).Assembly.GetManifestResourceStream("Pelvevel.Diff.DataValidator.PluginData.xsd"))
			{
				schemas.Add(XmlSchema.Read(xsd, null));
			}
			schemas.Compile();
			return schemas;
		}

		/// <summary>
		/// True when xml is one category that fits the schema; otherwise false, with the first
		/// fault (schema or well-formedness) in errorMsg.
		/// </summary>
		public bool IsValidPluginData(string xml, out string errorMsg)
		{
			errorMsg = null;
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ValidationType = ValidationType.Schema;
			settings.Schemas = itsSchemas;
			try
			{
				using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
				{
					while (reader.Read())
					{
					}
				}
				return true;
			}
			catch (Exception e) when (e is XmlException || e is XmlSchemaException)
			{
				errorMsg = e.Message;
				return false;
			}
		}
	}
}
