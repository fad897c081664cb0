/*
 * Reads the file version resource of the executing assembly's file on disk and formats it into a
 * DeviceManager version line for logs and status.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace RENBEREN.Helpers
{
	public class AssemblyHelpers
	{
		public static string GetAssemblyVersion()
		{
			var assembly = Assembly.GetExecutingAssembly();
			var fileVersion = FileVersionInfo.GetVersionInfo (assembly.Location);
			return fileVersion.FileVersion;
		}

		public static string GetSdkVersionString()
		{
			return String.Format ("DeviceManager Version {0}", GetAssemblyVersion());
		}
	}
}
