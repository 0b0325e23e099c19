/*
 * Fills the Drivers category from ServiceController.GetDevices, the machine's device driver
 * services, and hands them to the base class's AddServicesData, so drivers come out in the same
 * element layout as services.
 */
using System.Xml;
using System.ServiceProcess;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.SharedResources;

namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// The device drivers, each written as Services writes a service.
	/// </summary>
	public class Drivers : Services
	{
		private const string kPluginName = "Drivers";
		private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(1, 0);

		public Drivers(SharedResAccessor rm, PluginAddInfoAccessor addInfoResource) : base(rm, addInfoResource) { }
		public override string CategoryName { get { return kPluginName; } }
		public override PluginSchemaVersion PluginVersion { get { return kPluginVersion; } }
		/// <summary>
		/// The description page is looked up as Drivers.htm, the same text as the category name;
		/// GetHtml gives null when that embedded page is missing.
		/// </summary>
		public override string CategoryDescription { get { return itsAddInfoResource.GetHtml(kPluginName); } }

		protected override void AddAllData(XmlElement driverDataNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			AddServicesData(ServiceController.GetDevices(), driverDataNode, traceLogger);
		}
	}
}
