using System;
using System.Collections.Generic;
using System.Reflection;

/*
 * COMPONENT VERSION INFORMATION
 *
 */

namespace Nokia.CityLens
{
	/// <summary>
	/// Version and revision about the dependencies to other projects
	/// </summary>
	public sealed class Versions
	{
		/// <summary>
		/// There is one shared dictionary. Each call rewrites its entry and returns the same
		/// instance.
		/// </summary>
		static Dictionary<string, string> vs = new Dictionary<string, string>();

		static string assemblyVersion(Type t)
		{
			Assembly a = t.Assembly;
			string fn = a.FullName;
			string[] parts = fn.Split(',');
			string[] versionNum = parts[1].Split('=');
			return versionNum[1];
		}

		// Use hard coded value, because assemblyVersion(typeof(TelmeVik.CameraPreview)) only gives Major and Minor

		public static Dictionary<string, string> IncludedAssemlyInfo()
		{
			vs["NAC"] = NACVersion;
			return vs;
		}

		public static string NACVersion { get { return "N/A"; } }

	}

}
