/*
 * Fills the Installed Products category from HKLM's Uninstall key, with one subcategory for each
 * subkey. Paths in the product values are rewritten with environment variables so that machines
 * with other folders give the same text.
 */
using System.Xml;
using Microsoft.Win32;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.Util;
using Pelvevel.Diff.SharedResources;

namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// Lists the products registered under the Uninstall key, one subcategory each.
	/// </summary>
	public class InstalledProducts : PluginWithSharedResource
	{
		private const string kPluginName = "Installed Products";
		private const string kKeyUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
		/// <summary>
		/// DisplayVersion is written twice: as the subcategory's v attribute and as its own string
		/// element.
		/// </summary>
		private static readonly string[] kProductValues = { "DisplayVersion", "Publisher", "InstallLocation", "InstallDate" };
		private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(1, 0);

		public InstalledProducts(SharedResAccessor rm, PluginAddInfoAccessor addInfoResource) : base(rm, addInfoResource) { }
		public override string CategoryName { get { return kPluginName; } }
		public override PluginSchemaVersion PluginVersion { get { return kPluginVersion; } }
		/// <summary>
		/// The page name has no space, unlike the category name "Installed Products".
		/// </summary>
		public override string CategoryDescription { get { return itsAddInfoResource.GetHtml("InstalledProducts"); } }

		/// <summary>
		/// A product is named by its DisplayName, else by its key, and valued by its version.
		/// Without the Uninstall key the category carries the does-not-exist error.
		/// </summary>
		protected override void AddAllData(XmlElement productsNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(kKeyUninstall))
			{
				// OpenSubKey gives null for a missing key; the category then holds only the error
				// and no products.
				if (uninstallKey == null)
				{
					AddKeyDoesnotExistErrorAttribute(kKeyUninstall, productsNode);
					return;
				}

				foreach (string productKeyName in uninstallKey.GetSubKeyNames())
				{
					using (RegistryKey productKey = uninstallKey.OpenSubKey(productKeyName))
					{
						string displayName = productKey.GetValue("DisplayName") as string;
						// The key name becomes the search terms, so a product stays findable by
						// its key when DisplayName hides it. A missing DisplayVersion leaves out
						// the v attribute.
						XmlElement productNode = PluginHelper.AppendSubCategoryNode(displayName ?? productKeyName, productKeyName,
							productKey.GetValue("DisplayVersion") as string, productsNode);
						foreach (string valueName in kProductValues)
						{
							object value = productKey.GetValue(valueName);
							// An absent value is skipped rather than written empty. Non-string
							// values go through ToString, so a DWORD 5 gives "5". Where
							// ProgramFiles is C:\Program Files, the InstallLocation "C:\Program
							// Files\A" gives "%ProgramFiles%\A".
							if (value != null)
							{
								PluginHelper.AppendStringData(valueName, FilePathInfo.ReplaceStandardPathsWithEnvVars(value.ToString()), productNode);
							}
						}
					}
				}
			}
		}
	}
}
