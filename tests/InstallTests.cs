/*
 * Runs MMCustomAction.dll through Mono's installutil inside a per-test sandbox and checks what it
 * leaves behind. The constructor builds strong-named fixture assemblies with mcs and seeds the
 * TARGETDIR registry value. Each test then adds older copies to the GAC or the registry, calls
 * Install, and asserts on the log, on GAC folders and on the registered values.xml. Tool gives
 * every child process the same HOME, MONO_REGISTRY_PATH and MONO_GAC_PREFIX, so the installer's
 * gacutil calls and registry writes land under root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using Xunit;

namespace MMCustomAction.Tests
{
	/// <summary>
	/// Each test lays out in a fresh folder what the MSI leaves behind, runs MMCustomAction.dll
	/// through Mono's installutil with its own HOME, registry and GAC, and reads the log, the
	/// registry files and the GAC folder.
	/// </summary>
	public class InstallTests : IDisposable
	{
		const string Interop = "Elnerex.MindManager.Interop";
		const string TypeLib = "12345678-1234-1234-1234-123456789abc";

		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own random folder,
		/// which Dispose deletes.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		string Interops { get { return Path.Combine(root, "target", "Elnerex", "Interop"); } }
		/// <summary>
		/// Matches the key that RegistrationServices builds; 6.1 comes from
		/// PrimaryInteropAssembly(6, 1) on the new interop.
		/// </summary>
		string Registered { get { return Path.Combine(root, "registry", "ClassesRoot", "typelib", "{" + TypeLib + "}", "6.1", "values.xml"); } }

		public InstallTests()
		{
			Directory.CreateDirectory(root);
			// The key is written into root, and every Build signs with it; the GAC accepts only
			// strong-named assemblies.
			Tool("sn", "-k key.snk");
			// Only this assembly has the Guid and PrimaryInteropAssembly attributes, so only its
			// registration writes a value.
			Build("new/" + Interop, "6.2.370.0", "[assembly: System.Runtime.InteropServices.Guid(\"" + TypeLib + "\")] [assembly: System.Runtime.InteropServices.PrimaryInteropAssembly(6, 1)]");
			Build("new/policy6.0/policy.6.0." + Interop, "6.2.370.0", "");
			Build("new/policy6.1/policy.6.1." + Interop, "6.2.370.0", "");
			Build("old/6.0.664/" + Interop, "6.0.664.0", "");
			Build("old/6.1.809/" + Interop, "6.1.809.0", "");
			Build("old/policy.6.0." + Interop, "6.0.100.0", "");
			// TARGETDIR points at root/target/, the parent of Interops.
			string pia = Path.Combine(root, "home", ".mono", "registry", "CurrentUser", "software", "elnerex", "pia");
			Directory.CreateDirectory(pia);
			File.WriteAllText(Path.Combine(pia, "values.xml"),
				"<values><value name=\"TARGETDIR\" type=\"string\">" + root + "/target/</value></values>");
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		[Fact]
		public void UpgradeReplacesOldCopiesThenSkips()
		{
			GacInstall("old/6.1.809/" + Interop);
			GacInstall("old/policy.6.0." + Interop);

			Install();

			Assert.True(InGac(Interop, "6.2.370.0"));
			Assert.True(InGac("policy.6.0." + Interop, "6.2.370.0"));
			Assert.True(InGac("policy.6.1." + Interop, "6.2.370.0"));
			Assert.False(InGac(Interop, "6.1.809.0"));
			Assert.False(InGac("policy.6.0." + Interop, "6.0.100.0"));
			Assert.Contains(AssemblyName.GetAssemblyName(Path.Combine(Interops, "new", Interop + ".dll")).FullName, File.ReadAllText(Registered));
			// A second run on an up-to-date setup must decide that no new interop is needed.
			Assert.Contains("IsNewPIARequired returned false", Install());
		}

		[Theory]
		[InlineData("6.1.809", true, "> exististing version")]
		[InlineData("6.2.3.700", true, "> exististing version")]
		[InlineData("6.1.809", false, "IsPIAInstalled returned false")]
		public void OlderRegisteredVersionIsReplaced(string version, bool olderInGac, string reason)
		{
			Build("old/" + version + "/" + Interop, version, "");
			Directory.CreateDirectory(Path.GetDirectoryName(Registered));
			File.WriteAllText(Registered, "<values><value name=\"PrimaryInteropAssemblyName\" type=\"string\">"
				+ AssemblyName.GetAssemblyName(Path.Combine(Interops, "old", version, Interop + ".dll")).FullName + "</value></values>");
			if (olderInGac)
			{
				GacInstall("old/" + version + "/" + Interop);
			}

			string log = Install();

			Assert.Contains(reason, log);
			Assert.Contains("IsNewPIARequired returned true", log);
			Assert.True(InGac(Interop, "6.2.370.0"));
		}

		[Fact]
		public void MissingNewInteropInstallsNothing()
		{
			// Without the new interop, the run must stop before creating the GAC folder or the
			// registry value.
			File.Delete(Path.Combine(Interops, "new", Interop + ".dll"));

			Assert.Contains("Error in IsNewPIARequired", Install());
			Assert.False(Directory.Exists(Path.Combine(root, "gac")));
			Assert.False(File.Exists(Registered));
		}

		[Fact]
		public void FailedGacRemovalIsReported()
		{
			// Reading the assembly name from a missing file throws, so the removal of 6.0.664
			// fails.
			Directory.Delete(Path.Combine(Interops, "old", "6.0.664"), true);

			string log = Install();

			string format = new ResourceManager("MMCustomAction.Messages", Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MMCustomAction.dll")))
				.GetString("AnyGACRemoveException");
			// Only the text before {0} is compared, because the placeholder is filled at run time.
			Assert.Contains(format.Substring(0, format.IndexOf("{0}")), log);
			Assert.Contains("Publish.GacRemove", log);
		}

		string Install()
		{
			// Runs in the test output folder, where MMCustomAction.dll is found by its relative
			// name.
			Tool("mono", "/usr/lib/mono/4.5/installutil.exe MMCustomAction.dll", AppDomain.CurrentDomain.BaseDirectory);
			return File.ReadAllText(Path.Combine(Interops, "MMRedistInstaller6.2.370.log"));
		}

		void Build(string name, string version, string attributes)
		{
			string output = Path.Combine(Interops, name + ".dll");
			Directory.CreateDirectory(Path.GetDirectoryName(output));
			// fixture.cs is overwritten on every call, so each build compiles only its own version
			// and attributes.
			File.WriteAllText(Path.Combine(root, "fixture.cs"), "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")] " + attributes);
			Tool("mcs", "-target:library -keyfile:key.snk \"-out:" + output + "\" fixture.cs");
		}

		void GacInstall(string name)
		{
			// The -gacdir value equals the prefix plus /lib that Publish passes, so the tests and
			// the installer share one GAC.
			Tool("gacutil", "-i \"" + Path.Combine(Interops, name + ".dll") + "\" -gacdir \"" + Path.Combine(root, "gac", "lib") + "\"");
		}

		bool InGac(string name, string version)
		{
			string folder = Path.Combine(root, "gac", "lib", "mono", "gac", name);
			// Mono names each GAC entry version__token, so matching version__* finds any signing
			// key.
			return Directory.Exists(folder) && Directory.GetDirectories(folder, version + "__*").Length > 0;
		}

		void Tool(string file, string arguments, string folder = null)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, arguments);
			info.WorkingDirectory = folder ?? root;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
			info.EnvironmentVariables["MONO_GAC_PREFIX"] = Path.Combine(root, "gac");
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables.Remove("DISPLAY");
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// A nonzero exit fails the test with the command line and its standard output;
				// standard error is not captured.
				Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
			}
		}
	}
}
