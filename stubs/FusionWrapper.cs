// Stand-in for the Fusion wrapper (a third-party wrapper of fusion.dll's assembly cache API),
// which these machines lack. ReadCache lists the running runtime's GAC folder, name/version_
// culture_token/name.dll, as assembly display names; AssemInfo gives one entry's name.
using System;
using System.Collections;
using System.IO;

public sealed class FusionWrapper
{
	private FusionWrapper() {}

	/// <summary>
	/// Adds the display names of the GAC's assemblies (flags 2, the only cache there is here).
	/// </summary>
	public static void ReadCache(ArrayList assemblies, int flags)
	{
		string runtimeFolder = Path.GetDirectoryName(typeof(object).Assembly.Location);
		string gac = Path.Combine(Path.GetDirectoryName(runtimeFolder), "gac");
		foreach (string nameFolder in Directory.GetDirectories(gac))
		{
			string name = Path.GetFileName(nameFolder);
			foreach (string versionFolder in Directory.GetDirectories(nameFolder))
			{
				// e.g. 4.0.0.0__b77a5c561934e089: version, culture (empty for neutral), key token
				string[] parts = Path.GetFileName(versionFolder).Split('_');
				if (parts.Length == 3 && File.Exists(Path.Combine(versionFolder, name + ".dll")))
				{
					string culture = (parts[1].Length == 0) ? "neutral" : parts[1];
					string token = (parts[2].Length == 0) ? "null" : parts[2];
					assemblies.Add(String.Format("{0}, Version={1}, Culture={2}, PublicKeyToken={3}", name, parts[0], culture, token));
				}
			}
		}
	}
}

/// <summary>
/// One entry that ReadCache listed.
/// </summary>
public sealed class AssemInfo
{
	public readonly string sFusionName;

	public AssemInfo(object cacheEntry)
	{
		sFusionName = (string)cacheEntry;
	}
}
