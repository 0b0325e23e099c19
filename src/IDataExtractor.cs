using Pelvevel.Diff.PluginInterface;

namespace Pelvevel.Diff.Collector {
	
	/// <summary>
	/// IDataExtractor is the interface that the collector uses when collecting the information
	/// </summary>
	public interface IDataExtractor {

		/// <summary>
		/// Load the environment and perform necessary checks so that information extraction runs smoothly.
		/// </summary>
		/// <param name="disabledPluginsNames">A list of the names of plugins that should not be loaded</param>
		/// <returns>true if environment is ready, false otherwise. (false means a fatal error, such as a parsing error) This should typically
		/// be called by the derived interface</returns>
		bool Load(string[] disabledPluginsNames);

		/// <summary>
		/// Unload the environment.  This should typically be called by the derived interface.
		/// </summary>
		void Unload();

		/// <summary>
		/// Get the data from a service or application, depending on the derived interface
		/// </summary>
		/// <param name="snapFileName">The name of the snapshot file to be created</param>
		void GetDataToFile(string snapFileName);
	}
}
