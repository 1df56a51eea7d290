// Stand-in for System.EnterpriseServices.Internal.Publish, the Windows GAC publisher, which Mono
// does not implement. Compiled into the library off Windows only; it hands the work to Mono's own
// GAC tool, gacutil, and writes to the GAC under MONO_GAC_PREFIX where that is set.
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
	internal class Publish
	{
		public Publish()
		{
		}

		public void GacInstall(string path)
		{
			RunGacutil("-i \"" + path + "\"");
		}

		/// <summary>
		/// Removes the identity read from the file at path; reading it throws as AssemblyName does,
		/// and an identity that is not in the GAC is no error.
		/// </summary>
		public void GacRemove(string path)
		{
			string fullname = AssemblyName.GetAssemblyName(path).FullName;
			RunGacutil("-u \"" + fullname + "\"");
		}

		private static void RunGacutil(string arguments)
		{
			string prefix = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX");
			if (!String.IsNullOrEmpty(prefix))
			{
				arguments += " -gacdir \"" + prefix + "/lib\"";
			}
			ProcessStartInfo info = new ProcessStartInfo("gacutil", arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process gacutil = Process.Start(info))
			{
				string output = gacutil.StandardOutput.ReadToEnd() + gacutil.StandardError.ReadToEnd();
				gacutil.WaitForExit();
				if (gacutil.ExitCode != 0)
				{
					throw new InvalidOperationException("gacutil " + arguments + " failed: " + output);
				}
			}
		}
	}
}
