using System;
using System.IO;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.ProgressStatus;
using Pelvevel.Diff.Util;

namespace Pelvevel.Diff.Collector
{
    /// <summary>
    /// Snapshot API. Used by SnapTool and Snapshot tool.
    /// Snapshot API is subscribed by PMUI, to take snapshot of 
    /// the monitored machine from PMUI machine.
    /// </summary>
    public class SnapshotAPI : IProgressStatusSetup, IDisposable
    {
        // Snapshot extractor
        private MachineExtractor itsExtractor;

        /// <summary>
        /// Constructor, load up all plug-ins.
        /// </summary>
        /// <param name="logger">The logger reference</param>
        /// <param name="progressStatusInterestedParty">ProgressStatus reference.</param>
        /// <param name="pluginsSubDirectoryName">Subdirectory name for external plugins.</param>
        public SnapshotAPI(ILoggable logger, IProgressStatus progressStatusInterestedParty,
            string pluginsSubDirectoryName)
        {
            ConstructSnapshot(logger, progressStatusInterestedParty, pluginsSubDirectoryName, null);
        }
 
        /// <summary>
        /// Constructor, load up all plug-ins.
        /// </summary>
        /// <param name="logger">The logger reference</param>
        /// <param name="progressStatusInterestedParty">ProgressStatus reference.</param>
        /// <param name="pluginsSubDirectoryName">Subdirectory name for external plugins.</param>
        /// <param name="disabledInternalPlugins">An array of internal plugin names not to load in the
        /// the Collector.</param>
        public SnapshotAPI(ILoggable logger, IProgressStatus progressStatusInterestedParty,
            string pluginsSubDirectoryName, String[] disabledInternalPlugins)
        {
            ConstructSnapshot(logger, progressStatusInterestedParty, pluginsSubDirectoryName, disabledInternalPlugins);
        }

        /// <summary>
        /// Construct snapshot.
        /// </summary>
        private void ConstructSnapshot(ILoggable logger, IProgressStatus progressStatusInterestedParty,
            string pluginsSubDirectoryName, String[] disabledInternalPlugins)
        {
            string pluginsDir;
            // A null or empty subdirectory means no external plugins directory. A named one must
            // already exist next to the executable or construction fails.
            if (pluginsSubDirectoryName != null && !pluginsSubDirectoryName.Equals(String.Empty))
            {
                pluginsDir = Path.Combine(FileUtil.GetExeDirectory(), pluginsSubDirectoryName);
                if (!Directory.Exists(pluginsDir))
                {
                    throw new DirectoryNotFoundException("Plug-ins directory does not exist: " + pluginsDir);
                }
            }
            else
            {
                pluginsDir = null;
            }

            itsExtractor = new MachineExtractor(pluginsDir, logger, progressStatusInterestedParty);

            // load all plugins
            itsExtractor.Load(disabledInternalPlugins);
        }

        /// <summary>
        /// Take Snapshot.
        /// </summary>
        /// <param name="snapshotDirectory">Directory to output snapshot file in.</param>
        /// <returns>The complete path to the Snapshot file (to fit Assembly-By-Reference requirements)</returns>
        public string TakeSnapshot(string snapshotDirectory)
        {
            // Dispose sets the extractor to null, so this check turns later use into
            // InvalidOperationException. GetNumberSteps has no such check.
            if (itsExtractor == null)
            {
                throw new InvalidOperationException("Object disposed");
            }

            if (snapshotDirectory == null)
            {
                // The message text is passed as the parameter name argument of
                // ArgumentNullException.
                throw new ArgumentNullException("Snapshot directory argument cannot be null");
            }

            if (!Directory.Exists(snapshotDirectory))
            {
                throw new DirectoryNotFoundException("Directory does not exist: " + snapshotDirectory);
            }

            // Make filename from hostname and datestring
            string fileName = SnapshotUtil.MakeSnapshotFilename();
            // Append filepath to result directory
            String resultFile = Path.Combine(snapshotDirectory, fileName);

            itsExtractor.GetDataToFile(resultFile);

            return resultFile;
        }

        /// <summary>
        /// Get extractor's number of steps the extractor is going to call GetCategoryData
        /// for all extractor plugins.
        /// </summary>
        /// <returns>Extractor's number of steps</returns>
        public int GetNumberSteps()
        {
            return itsExtractor.GetNumberSteps();
        }

        /// <summary>
        /// IDisposable.
        /// </summary>
        public void Dispose()
        {
           // A second call finds the extractor already set to null and does nothing.
           if (itsExtractor != null)
           {
               itsExtractor.Unload();
               itsExtractor = null;
           }
        }
    }
}
