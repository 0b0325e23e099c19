/*
 * A test plugin whose behaviour is chosen by one static mode shared by every instance. Each mode
 * either makes one step throw, returns no data, or emits specific XML: markup that breaks the
 * schema, text that needs escaping, or subcategories with progress callbacks. Both GetData
 * overloads first return early in ReturnNoDataAndNoError mode and then pass a common exception
 * check. After that they wrap their target, an XmlElement or an XmlTextWriter, in a DataExtractor
 * implementation, so CommonGetData chooses the output once for both targets. Tests must set
 * TestMode before the collector loads the plugin, since the default mode makes Load throw.
 */
using System;
using System.Xml; // for all the proper return types of these interfaces
using Pelvevel.Diff.PluginInterface; 
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.DataValidator;
using Pelvevel.Diff.PluginUtil;

namespace Pelvevel.Diff.Collector.TestPlugin
{
	/// <summary>
	/// This is a plugin to test error handling in the collector
	/// </summary>
	public class ErrorPlugin : IPluggableDataExtractorWithXmlWriter
	{
		private const string kPluginName = "ErrorPlugin";

        /// <summary>
        /// Mixes raw markup characters, already-escaped entities and punctuation; it is written as
        /// a string value to check how the collector's output handles characters that need
        /// encoding.
        /// </summary>
        public static string kTestTextToEscape = "<>& - &lt;&gt; - !@#$%^&*()+={}[]:;',.?/\\|";
        /// <summary>
        /// Sets both the number of subcategories and the number of UpdateStatus calls in
        /// ReturnDataAndCallbackProgress mode; with 5 the loop produces subCat0 through subCat4.
        /// </summary>
        public static int kNumberOfProgressCallbacks = 5;

        public enum TestModes
        {
            ThrowExceptionAtGetCategoryName = 0,
            ThrowExceptionAtLoad,
            ThrowExceptionAtUnload,
            ThrowExceptionWhenGettingData,
            ReturnNoDataAndNoError,
            ReturnDataFailsSchema_TopLevelTagNotCategory,
            ReturnDataFailsSchema_StringElementWithNoName,
            ReturnDataThatNeedsToBeEncoded,
            ReturnDataAndCallbackProgress
        };

        /// <summary>
        /// Write-only; because the backing field is static, setting it changes the behaviour of
        /// every ErrorPlugin instance at once.
        /// </summary>
        public static TestModes TestMode
        {
            set { itsMode = value; }
        }

        // default
        private static TestModes itsMode = TestModes.ThrowExceptionAtLoad;

		#region IPluggableDataExtractor Members

		public string CategoryName
		{
			get
			{
				// Only this mode makes reading the name fail; every other mode returns the
				// constant.
				if (itsMode == TestModes.ThrowExceptionAtGetCategoryName)
				{
					throw new IndexOutOfRangeException("ErrorPlugin: fake out of range at CategoryName property");
				}
				return kPluginName;
			}
		}

		public string CategoryDescription
		{
			get
			{
				return string.Empty;
			}
		}

		public PluginSchemaVersion PluginVersion
		{
			get
			{
				return new PluginSchemaVersion(1, 0);
			}
		}

		public void Load()
		{
			if (itsMode == TestModes.ThrowExceptionAtLoad)
			{
				throw new IndexOutOfRangeException("ErrorPlugin: fake out of range at init");
			}
		}

		public void Unload()
		{
			// Only ThrowExceptionAtUnload makes this throw; in every other mode Unload does
			// nothing.
			if (itsMode == TestModes.ThrowExceptionAtUnload)
			{
				throw new IndexOutOfRangeException("ErrorPlugin: fake out of range at init");
			}
		}
		public void GetData(System.Xml.XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			// Checked first, so this mode writes nothing and never reaches the exception checks or
			// the final throw in CommonGetData.
			if (itsMode == TestModes.ReturnNoDataAndNoError)
			{
				return;
			}
            CommonGetDataWithException();

            // The element passed in by the collector becomes the parent of everything this plugin
            // appends.
            ExtractorWithXmlElement extractor = new ExtractorWithXmlElement(pluginStartNode, interestedParty, traceLogger);
            CommonGetData(extractor);
        }

		public void GetData(System.Xml.XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			if (itsMode == TestModes.ReturnNoDataAndNoError)
			{
				return;
			}
            // Throws before anything is written, so the writer receives no partial output in the
            // throwing modes.
            CommonGetDataWithException();

            ExtractorWithXmlWriter extractor = new ExtractorWithXmlWriter(writer, interestedParty, traceLogger);
            CommonGetData(extractor);
        }

        /// <summary>
        /// ThrowExceptionAtLoad is also checked here, so a caller that ignores Load's failure and
        /// still asks for data gets an InvalidOperationException instead of the
        /// IndexOutOfRangeException.
        /// </summary>
        private void CommonGetDataWithException()
        {
            if (itsMode == TestModes.ThrowExceptionAtLoad)
            {
                throw new InvalidOperationException("ErrorPlugin: Cannot get data if init failed");
            }

            if (itsMode == TestModes.ThrowExceptionWhenGettingData)
            {
                throw new IndexOutOfRangeException("ErrorPlugin: fake out of range when getting data");
            }
        }

        /// <summary>
        /// ThrowExceptionAtGetCategoryName and ThrowExceptionAtUnload have no branch here, so in
        /// those modes GetData ends at the final InvalidOperationException.
        /// </summary>
        private void CommonGetData(DataExtractor extractor)
        {
            if (itsMode == TestModes.ReturnDataFailsSchema_TopLevelTagNotCategory)
            {
                extractor.GenerateDataFailsSchema_TopLevelTagNotCategory("BogusCategoryTag");
                return;
            }

            if (itsMode == TestModes.ReturnDataFailsSchema_StringElementWithNoName)
            {
                extractor.GenerateDataFailsSchema_StringElementWithNoName();
                return;
            }

            if (itsMode == TestModes.ReturnDataThatNeedsToBeEncoded)
            {
                extractor.GenerateDataThatNeedsToBeEncoded();
                return;
            }

            if (itsMode == TestModes.ReturnDataAndCallbackProgress)
            {
                extractor.GenerateDataAndCallbackProgress();
                return;
            }

            throw new InvalidOperationException("ErrorPlugin: shouldn't come here");
        }

        /**
         * There are two extractors to get the data. One that takes an XmlElement as input
         * as handed it by the collector, and one that takes in a XmlTextWriter instead.
        */

        interface DataExtractor
        {
			/// <summary>
			/// Each method produces the data for one mode; both implementations emit the same
			/// shapes, one into a DOM element and one onto a writer stream.
			/// </summary>
			void GenerateDataFailsSchema_TopLevelTagNotCategory(string categoryName);
			void GenerateDataFailsSchema_StringElementWithNoName();
			void GenerateDataThatNeedsToBeEncoded();
			void GenerateDataAndCallbackProgress();
		};

		sealed private class ExtractorWithXmlElement : DataExtractor
		{
			XmlElement itsPluginStartNode;
            IPluginProgressStatus				itsProgressInterestedParty;
            ILoggable						itsTraceLogger;

            public ExtractorWithXmlElement(System.Xml.XmlElement pluginStartNode, IPluginProgressStatus progressInterestedParty, ILoggable traceLogger)
            {
                itsPluginStartNode = pluginStartNode;
                itsProgressInterestedParty = progressInterestedParty;
                itsTraceLogger = traceLogger;
            }

			public void GenerateDataFailsSchema_TopLevelTagNotCategory(string badCategoryName)
			{
                XmlElement appendMeToHere = itsPluginStartNode;  // pluginStartNode is the <ErrorPlugin ...> element
                // Creates an element named by the argument ("BogusCategoryTag" from CommonGetData)
                // with a foo="bar" attribute, placed directly under the plugin node instead of
                // inside a subcategory.
                XmlElement badElement = appendMeToHere.OwnerDocument.CreateElement(badCategoryName);
                badElement.SetAttribute("foo", "bar");
                appendMeToHere.AppendChild(badElement);
			}

			public void GenerateDataFailsSchema_StringElementWithNoName()
			{
                XmlElement appendMeToHere = itsPluginStartNode;  // pluginStartNode is the <ErrorPlugin ...> element
                // An "s" element that has text but no name attribute.
                XmlElement badElement = appendMeToHere.OwnerDocument.CreateElement("s");
                badElement.InnerText = "This is a string element with no name attribute";
                appendMeToHere.AppendChild(badElement);
			}

			public void GenerateDataThatNeedsToBeEncoded()
			{
				XmlElement subCatNode = PluginHelper.AppendSubCategoryNode("subCat", itsPluginStartNode);
				// kTestTextToEscape is passed unchanged; this code does no escaping of its own.
				PluginHelper.AppendStringData("EscapedData", kTestTextToEscape, subCatNode);
			}
			public void GenerateDataAndCallbackProgress()
			{
				// Each pass appends one subcategory with one SomeData string and then reports
				// "processing: subCatN"; with the count at 5 the interested party receives five
				// updates, and it must be non-null in this mode.
				for (int x = 0; x < kNumberOfProgressCallbacks; x++)
				{
					string subCatName = "subCat" + x.ToString();
					XmlElement subCatNode = PluginHelper.AppendSubCategoryNode(subCatName, itsPluginStartNode);
					PluginHelper.AppendStringData("SomeData", "it does not matter", subCatNode);
					itsProgressInterestedParty.UpdateStatus("processing: " + subCatName);
				}
			}
		}

		/// <summary>
		/// Every start tag written here is closed inside the same method, so the writer's nesting
		/// depth is the same when each method returns as when it began.
		/// </summary>
		sealed private class ExtractorWithXmlWriter : DataExtractor
		{
			XmlTextWriter itsWriter;
			IPluginProgressStatus		itsProgressInterestedParty;
			ILoggable					itsTraceLogger;

            public ExtractorWithXmlWriter(System.Xml.XmlTextWriter writer, IPluginProgressStatus progressInterestedParty, ILoggable traceLogger)
			{
				itsWriter = writer;
				itsProgressInterestedParty = progressInterestedParty;
				itsTraceLogger = traceLogger;
			}

			public void GenerateDataFailsSchema_TopLevelTagNotCategory(string badCategoryName)
			{
				// Writes the same bogus top-level tag as the element variant, as an element with
				// one attribute and no content.
				itsWriter.WriteStartElement(badCategoryName);
				itsWriter.WriteAttributeString("foo", "bar");
				itsWriter.WriteEndElement();
			}

			public void GenerateDataFailsSchema_StringElementWithNoName()
			{
				itsWriter.WriteStartElement("s");
				itsWriter.WriteString("This is a string element with no name attribute");
				itsWriter.WriteEndElement();
			}

			public void GenerateDataThatNeedsToBeEncoded()
			{
				// The subcategory must be ended after its data, or later output from the collector
				// would nest inside it.
				PluginHelper.StartSubCategoryNode("subCat", itsWriter);
				PluginHelper.AppendStringData("EscapedData", kTestTextToEscape, itsWriter);
				PluginHelper.EndSubCategoryNode(itsWriter);
			}
			public void GenerateDataAndCallbackProgress()
			{
				for (int x = 0; x < kNumberOfProgressCallbacks; x++)
				{
					string subCatName = "subCat" + x.ToString();
					PluginHelper.StartSubCategoryNode(subCatName, itsWriter);
					PluginHelper.AppendStringData("SomeData", "it does not matter", itsWriter);
					PluginHelper.EndSubCategoryNode(itsWriter);
					// Progress is reported only after the subcategory is closed, so each update
					// follows one complete subcategory.
					itsProgressInterestedParty.UpdateStatus("processing: " + subCatName);
				}
			}
		}

		#endregion
	}
}
