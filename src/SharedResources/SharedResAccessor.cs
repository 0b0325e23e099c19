using System.IO;
using System.Reflection;
using System.Resources;

namespace Pelvevel.Diff.SharedResources
{
	/// <summary>
	/// The collector's shared strings ("SH:" keys), embedded as Strings.resx.
	/// </summary>
	public class SharedResAccessor
	{
		private static readonly ResourceManager itsStrings =
			new ResourceManager("Pelvevel.Diff.SharedResources.Strings", typeof(SharedResAccessor).Assembly);

		public string GetString(string name)
		{
			return itsStrings.GetString(name);
		}
	}

	/// <summary>
	/// The plugins' own strings ("PL:" keys) and their description pages.
	/// </summary>
	public class PluginAddInfoAccessor : SharedResAccessor
	{
		/// <summary>
		/// The embedded page internalPluginDescriptions/name.htm, or null when there is none.
		/// </summary>
		public string GetHtml(string name)
		{
			Assembly assembly = typeof(PluginAddInfoAccessor).Assembly;
			using (Stream page = assembly.GetManifestResourceStream("Pelvevel.Diff.SharedResources.internalPluginDescriptions." + name + ".htm"))
			{
				if (page == null)
				{
					return null;
				}
				using (StreamReader reader = new StreamReader(page))
				{
					return reader.ReadToEnd();
				}
			}
		}
	}
}
