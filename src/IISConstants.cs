/*
 * Holds IIS metabase values as integer constants in a class that can't be instantiated. The groups
 * named Flags are single-bit masks to be tested with & or combined with |. The AppIsolated,
 * ServerState and AppPoolState groups are plain codes to be compared with ==.
 */
namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// The metabase flag and state values of IIS's own headers (iiscnfg.h).
	/// </summary>
	internal sealed class IISConstants
	{
		private IISConstants() {}

		// AuthFlags
		public const int MD_AUTH_ANONYMOUS = 0x00000001;
		/// <summary>
		/// Masks combine by OR: MD_AUTH_ANONYMOUS | MD_AUTH_NT is 0x5. The same number means
		/// different things in different groups, such as 1 for anonymous auth and for read access,
		/// so a value is only read against its own property.
		/// </summary>
		public const int MD_AUTH_BASIC = 0x00000002;
		public const int MD_AUTH_NT = 0x00000004;
		public const int MD_AUTH_MD5 = 0x00000010;
		public const int MD_AUTH_PASSPORT = 0x00000040;

		// AccessFlags
		public const int MD_ACCESS_READ = 0x00000001;
		public const int MD_ACCESS_WRITE = 0x00000002;
		public const int MD_ACCESS_EXECUTE = 0x00000004;
		public const int MD_ACCESS_SOURCE = 0x00000010;
		public const int MD_ACCESS_SCRIPT = 0x00000200;
		public const int MD_ACCESS_NO_REMOTE_WRITE = 0x00000400;
		public const int MD_ACCESS_NO_REMOTE_READ = 0x00001000;
		public const int MD_ACCESS_NO_REMOTE_EXECUTE = 0x00002000;
		public const int MD_ACCESS_NO_REMOTE_SCRIPT = 0x00004000;

		// DirBrowseFlags
		public const int MD_DIRBROW_DATE = 0x00000002;
		public const int MD_DIRBROW_TIME = 0x00000004;
		public const int MD_DIRBROW_SIZE = 0x00000008;
		public const int MD_DIRBROW_EXTENSION = 0x00000010;
		public const int MD_DIRBROW_LONGDATE = 0x00000020;
		public const int MD_DIRBROW_LOADDEFAULT = 0x40000000;
		/// <summary>
		/// 0x80000000 is above int.MaxValue, so the unchecked cast gives int.MinValue; test this
		/// bit with &amp; and never with a signed comparison such as &gt; 0.
		/// </summary>
		public const int MD_DIRBROW_ENABLED = unchecked((int)0x80000000);

		// ServerConfigFlags
		public const int MD_SERVER_CONFIG_SSL_40 = 0x00000001;
		public const int MD_SERVER_CONFIG_SSL_128 = 0x00000002;
		public const int MD_SERVER_CONFIG_SSL_ALLOW_ENCRYPT = 0x00000004;

		// AppIsolated
		public const int MD_APP_ISOLATED_INPROC = 0;
		/// <summary>
		/// Codes, not bits: INPROC is 0, so a mask test can never find it and only == works.
		/// </summary>
		public const int MD_APP_ISOLATED_OOP = 1;
		public const int MD_APP_ISOLATED_POOLED = 2;

		// ServerState
		public const int MD_SERVER_STATE_STARTING = 1;
		public const int MD_SERVER_STATE_STARTED = 2;
		public const int MD_SERVER_STATE_STOPPING = 3;
		public const int MD_SERVER_STATE_STOPPED = 4;
		public const int MD_SERVER_STATE_PAUSING = 5;
		public const int MD_SERVER_STATE_PAUSED = 6;
		public const int MD_SERVER_STATE_CONTINUING = 7;

		// AppPoolState
		public const int MD_APPPOOL_STATE_STARTING = 1;
		public const int MD_APPPOOL_STATE_STARTED = 2;
		public const int MD_APPPOOL_STATE_STOPPING = 3;
		public const int MD_APPPOOL_STATE_STOPPED = 4;
	}
}
