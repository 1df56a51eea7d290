// Stand-in for System.Runtime.InteropServices.RegistrationServices, whose RegisterAssembly Mono
// does not implement. Compiled into the library off Windows only; it writes the one value the
// installer reads back, the type library's PrimaryInteropAssemblyName, into Mono's registry.
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
	internal class RegistrationServices
	{
		public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
		{
			GuidAttribute guid = (GuidAttribute)Attribute.GetCustomAttribute(assembly, typeof(GuidAttribute));
			PrimaryInteropAssemblyAttribute pia = (PrimaryInteropAssemblyAttribute)Attribute.GetCustomAttribute(assembly, typeof(PrimaryInteropAssemblyAttribute));
			if (guid == null || pia == null)
			{
				return false;
			}
			string keypath = @"TypeLib\{" + guid.Value + @"}\" + pia.MajorVersion + "." + pia.MinorVersion;
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(keypath))
			{
				key.SetValue("PrimaryInteropAssemblyName", assembly.FullName);
			}
			return true;
		}
	}
}
