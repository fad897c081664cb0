/*
 * Returns the file version recorded in the executing assembly's file, located on disk through
 * reflection.
 */
using System.Reflection;
using System.Diagnostics;

namespace SdkWsWrapper.Helpers
{
	public class AssemblyHelpers
	{
		public static string GetAssemblyVersion()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
			return versionInfo.FileVersion;
		}
	}
}
