using System;
using System.Security;
using Microsoft.Win32;
using Pelvevel.Diff.LoggableInterface;

namespace Pelvevel.Diff.PluginUtil
{
	/// <summary>
	/// Walks a registry key: its values first, then each subkey in a Begin/End pair.
	/// </summary>
	public sealed class PluginHelperRegistry
	{
		/// <summary>
		/// What the walk reports to; the context is handed from a key to its subkeys.
		/// </summary>
		public interface IRegistryKeyUser
		{
			object BeginOneKey(object currentContext, string key);
			void EndOneKey(object currentContext);
			void OneKeyNameValue(object currentContext, string keyName, string value);
			void SecurityError(object currentContext, string keyName, string message);
		}

		private PluginHelperRegistry() {}

		/// <summary>
		/// A subkey that can't be opened for lack of rights is reported through SecurityError and
		/// the walk goes on with the next one.
		/// </summary>
		public static void ProcessAllSubKeys(RegistryKey key, IRegistryKeyUser user, object context, ILoggable traceLogger)
		{
			foreach (string valueName in key.GetValueNames())
			{
				string name = (valueName.Length == 0) ? "(Default)" : valueName;
				user.OneKeyNameValue(context, name, ValueToString(key.GetValue(valueName)));
			}

			foreach (string subKeyName in key.GetSubKeyNames())
			{
				try
				{
					using (RegistryKey subKey = key.OpenSubKey(subKeyName))
					{
						if (subKey != null)
						{
							object subContext = user.BeginOneKey(context, subKeyName);
							ProcessAllSubKeys(subKey, user, subContext, traceLogger);
							user.EndOneKey(subContext);
						}
					}
				}
				catch (SecurityException e)
				{
					traceLogger.LogError("Error: can't open registry key " + key.Name + "\\" + subKeyName + "\n" + e.Message);
					user.SecurityError(context, subKeyName, e.Message);
				}
			}
		}

		/// <summary>
		/// Multi-strings are joined with ", " and binary values written as hex bytes.
		/// </summary>
		private static string ValueToString(object value)
		{
			if (value is string[])
			{
				return String.Join(", ", (string[])value);
			}
			if (value is byte[])
			{
				return BitConverter.ToString((byte[])value).Replace("-", " ");
			}
			return (value == null) ? null : value.ToString();
		}
	}
}
