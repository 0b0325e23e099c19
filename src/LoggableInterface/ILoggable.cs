namespace Pelvevel.Diff.LoggableInterface
{
	/// <summary>
	/// The logger that the caller of the collector hands in.
	/// </summary>
	public interface ILoggable
	{
		void Log(string message);
		void LogError(string message);
	}
}
