namespace Pelvevel.Diff.CollectorSchema
{
	/// <summary>
	/// Names of the snapshot file's XML.
	/// </summary>
	public sealed class XmlConstants
	{
		private XmlConstants() {}

		public sealed class Attributes
		{
			private Attributes() {}

			/// <summary>
			/// The header attribute that lists the enabled plugins' names, comma separated.
			/// </summary>
			public const string kPluginNames = "plugins";
		}
	}
}
