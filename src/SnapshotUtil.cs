/*
 * Builds a snapshot file name from the machine name and the local time to the second, in the form
 * MACHINE_yyMMdd_HHmmss.xml.
 */
using System;

namespace Pelvevel.Diff.Collector
{
	public class SnapshotUtil
	{
		private const string kDateTimeFmtForSnapFilename = "_yyMMdd_HHmmss";

		private SnapshotUtil()
		{}

		public static string MakeSnapshotFilename()
		{
			DateTime now = DateTime.Now;
			string triggeredDataTime = now.ToString(kDateTimeFmtForSnapFilename);
			string proposedSnapFilename = Environment.MachineName + triggeredDataTime + ".xml";
			return proposedSnapFilename;
		}

	}
}
