/*
 * Declares how plugins are obtained: a test-plugin mode switch, an external-plugin start index,
 * and plugins with per-plugin XML-writer flags.
 */
using Pelvevel.Diff.PluginInterface;

namespace Pelvevel.Diff.Collector
{
	public interface IPluginManagement
	{
		void SetPluginModeForTestPlugins(bool testWithXmlWriterPlugin);

		int GetExternalPluginStartIndex();

		void GetPlugins(out IPluggableDataExtractor[] plugins, out bool[] xmlWriterFlags, out int nbrPlugins);
	}
}
