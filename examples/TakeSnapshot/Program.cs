using System;
using System.Linq;
using Pelvevel.Diff.Collector;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.ProgressStatus;

namespace TakeSnapshot
{
	/// <summary>
	/// Takes a snapshot of this machine: TakeSnapshot folder [pluginsSubfolder [category...]].
	/// The categories named after the plugins subfolder ("" for none) are left out.
	/// </summary>
	class Program : ILoggable, IProgressStatus
	{
		private int itsStep;

		public void Log(string message) { Console.WriteLine("log: " + message); }
		public void LogError(string message) { Console.Error.WriteLine("error: " + message); }
		public void UpdateStatus(string newStatus) { Console.WriteLine("status: " + newStatus); }
		public void OneStep() { Console.WriteLine("step " + ++itsStep); }

		static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("usage: TakeSnapshot.exe snapshotFolder [pluginsSubfolder [category...]]");
				return 2;
			}
			Program console = new Program();
			string pluginsSubfolder = (args.Length > 1) ? args[1] : null;
			using (SnapshotAPI api = new SnapshotAPI(console, console, pluginsSubfolder, args.Skip(2).ToArray()))
			{
				Console.WriteLine("steps: " + api.GetNumberSteps());
				Console.WriteLine("snapshot: " + api.TakeSnapshot(args[0]));
			}
			return 0;
		}
	}
}
