using System;
using System.Globalization;

namespace Pelvevel.Diff.Util
{
	/// <summary>
	/// The date and time texts of the snapshot header, the same in every culture.
	/// </summary>
	public sealed class DiffInternalDates
	{
		private DiffInternalDates() {}

		public static string getDateString(DateTime date)
		{
			return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		public static string getTimeString(DateTime time)
		{
			return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
