/*
 * Runs during setup as an installer custom action: if the bundled interop assembly is not already
 * registered and loadable at the same version, it registers the assembly for COM and adds it to
 * the global assembly cache. It then adds two publisher policy assemblies, removes older interop
 * and policy assemblies, and deletes old merge module files. The constructor reads the install
 * folder from the current user's registry, and every path is built by appending to it.
 * IsNewPIArequired, ValidateVersions, GetExistingMMInteropFileVersion and IsPIAInstalled compare
 * the bundled version with the one named in the type library registration. Removal failures are
 * only logged and shown, while registration or add failures are rethrown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics; 
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Globalization;


namespace MMCustomAction
{
	/// <summary>
	/// RunInstaller(true) lets installer hosts discover and run this class when they scan the
	/// assembly.
	/// </summary>
	[RunInstaller(true)]
	public class MMCustomActionInstaller : System.Configuration.Install.Installer
	{


		/// <summary>
		/// Paths are joined by plain concatenation with no separator added, so the registry value
		/// must end with a backslash.
		/// </summary>
		private string strApplicationfolderpath;
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER whose TARGETDIR value GetTARGETDIR reads.
        /// </summary>
        internal static string INTEROPREGPATH = @"SOFTWARE\Elnerex\PIA";
        /// <summary>
        /// Merge module file names that RemoveOldRedistributableMSMFilefromCommonFiles deletes from
        /// the Merge Modules folder under Common Files.
        /// </summary>
        string [] oldmsmfilename = new string [] { "MindManagerredist_618090.msm",
											"MindManagerredist_606640.msm"};

        
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Created only by InitializeResourceManager, which Install calls, so the GAC removal
		/// handlers and Install's catch depend on that call having happened.
		/// </summary>
		private System.Resources.ResourceManager m_resource;
		/// <summary>
		/// Stays null until Install creates it, and WritetoLog checks for null, so messages logged
		/// earlier go only to the installer context.
		/// </summary>
		private TextWriterTraceListener m_tracelistener;

		public MMCustomActionInstaller()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();			

			// Read once here, so every later path uses the value present when the installer object
			// is built.
			strApplicationfolderpath = GetTARGETDIR();

		}

		public override void Install(System.Collections.IDictionary savedState)
		{
			// The base installer's work finishes before any assembly registration or GAC change
			// below.
			base.Install (savedState);
			// One Publish instance supplies GacInstall and GacRemove and is passed to every helper
			// that touches the GAC.
			System.EnterpriseServices.Internal.Publish publish =new System.EnterpriseServices.Internal.Publish();
			// Called before the try because the catch block reads m_resource.
			InitializeResourceManager() ;
            
			string logpath = strApplicationfolderpath + @"Elnerex\Interop\MMRedistInstaller6.2.370.log";

			try
			{
				m_tracelistener = new TextWriterTraceListener(logpath,"");
				// The empty line separates this run from earlier text in the same log file.
				WritetoLog("");
				WritetoLog("Custom Action Started at" + System.DateTime.Now);
                WritetoLog("Calling AddNewMMInteropFiletoGAC ...");
                AddNewMMInteropFiletoGAC(publish);
                WritetoLog("....Completed call to AddNewMMInteropFiletoGAC");
			}

			catch( Exception e )
			{
				showmessage(e.Message + " " + e.StackTrace);
				string message = m_resource.GetString("InstallError") ;
				// The InstallError resource is formatted with the message as {0} and the stack
				// trace as {1}.
				message = String.Format(CultureInfo.CurrentCulture,message, e.Message, e.StackTrace) ;
				string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
				MessageBox.Show(message, strCaption, MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				WritetoLog(message + "\nError Stack: " + e.StackTrace);
				// Rethrowing keeps the original stack trace and lets the installer host see the
				// failure.
				throw ;
			}
			finally
			{
				// The finally block writes the closing line and closes the listener whether or not
				// an exception occurred, so buffered log text reaches the file.
				WritetoLog("Completed the Custom Action " + System.DateTime.Now);
				m_tracelistener.Flush();
				m_tracelistener.Close();
			}
			
		}

		/// <summary>
		/// Does nothing but log unless IsNewPIArequired says the bundled assembly is missing or
		/// differs in version. It then registers and adds the bundled assembly, removes old interop
		/// assemblies, adds the 6.1 and 6.0 policy files, removes the old policy file, and deletes
		/// old merge modules, in that order. Errors from the register and add calls are logged and
		/// rethrown to Install.
		/// </summary>
		private void AddNewMMInteropFiletoGAC(System.EnterpriseServices.Internal.Publish publish)
		{
			string strinteropfilepath = strApplicationfolderpath + @"Elnerex\Interop\new\Elnerex.MindManager.Interop.dll";
            if (IsNewPIArequired()) 
            {
				WritetoLog("IsNewPIARequired returned true");            
                RegistrationServices regsrvc = new RegistrationServices();
                // The load happens outside the try, so a load failure skips this method's logging
                // and goes straight to Install's catch.
                Assembly assem = Assembly.LoadFile(strinteropfilepath);

            try
            {
                    // Writes the COM registration entries for the assembly's public types before
                    // the file goes into the GAC.
                    regsrvc.RegisterAssembly(assem, AssemblyRegistrationFlags.None);
                    publish.GacInstall(strinteropfilepath);
                    string strPathPolicy60 = strApplicationfolderpath + @"Elnerex\Interop\new\policy6.0\policy.6.0.Elnerex.MindManager.Interop.dll";
                    string strPathPolicy61 = strApplicationfolderpath + @"Elnerex\Interop\new\policy6.1\policy.6.1.Elnerex.MindManager.Interop.dll";
                    showmessage("calling policy gac install: " + strPathPolicy61);
					// The old interop assemblies are removed before the policy assemblies are
					// added, and errors during removal are handled inside that method, so the
					// policy installs still run.
					RemoveOldMMInteropFileFromGAC(publish);
					// By .NET naming, a file called policy.6.1.<assembly name> is publisher policy
					// that applies to requests for 6.1 versions of that assembly.
					publish.GacInstall(strPathPolicy61);
                    showmessage("Installing the second PIA");
                    publish.GacInstall(strPathPolicy60);
					WritetoLog("calling RemoveOldMMpolicyFileFromGAC");
					// The old policy file is removed only after both new policy files are in
					// place.
					RemoveOldMMpolicyFileFromGAC(publish);
					WritetoLog("calling RemoveOldMMInteropFileFromGAC");
					WritetoLog("calling RemoveOldRedistributableMSMFilefromCommonFiles");
					// Any error while deleting the merge modules is swallowed, so this step cannot
					// fail the install.
					RemoveOldRedistributableMSMFilefromCommonFiles();
					WritetoLog("exiting Addnewmminteropfiletogac");
                }
                catch (Exception e1)
                {
                    showmessage("Message: " + e1.Message + ". Stack:" + e1.StackTrace);
                    WritetoLog("Message: " + e1.Message + ". Stack:" + e1.StackTrace);
                    // Rethrown to Install, which reports and logs the failure again.
                    throw;
                }
            }
            else
            {
				WritetoLog("IsNewPIARequired returned false");                
            }
		}

        private void showmessage(string input)
        {
        }

        /// <summary>
        /// Reads the TARGETDIR value from the current user's registry. Nothing here checks for a
        /// missing key or value, so either one makes this call throw.
        /// </summary>
        private string GetTARGETDIR()
        {
            //Get the value of the registry entry based on the path.
            RegistryKey InteropKey = Registry.CurrentUser.OpenSubKey(INTEROPREGPATH);
            string strTargetDir = InteropKey.GetValue("TARGETDIR").ToString();
            InteropKey.Close();
            return strTargetDir;

        }

        /// <summary>
        /// Returns the inverse of ValidateVersions. Any exception, such as the bundled file being
        /// missing, is logged and returns false, so the install then skips all GAC work and still
        /// succeeds.
        /// </summary>
        private bool IsNewPIArequired()
        {
            try
            {
                string strinteropfilepath = strApplicationfolderpath + @"Elnerex\Interop\new\Elnerex.MindManager.Interop.dll";
                Assembly assem = Assembly.LoadFile(strinteropfilepath);
                string newmajorminorversion = "";
                string typelibguid = "";

                foreach (Object o in assem.GetCustomAttributes(true))
                {
                    // An attribute without its own ToString override returns its full type name,
                    // which is what these comparisons match.
                    if (o.ToString() == "System.Runtime.InteropServices.GuidAttribute")
                    {
                        typelibguid = (o as System.Runtime.InteropServices.GuidAttribute).Value;
                    }
                    if (o.ToString() == "System.Runtime.InteropServices.PrimaryInteropAssemblyAttribute")
                    {
                        PrimaryInteropAssemblyAttribute pi = o as PrimaryInteropAssemblyAttribute;
                        // A PrimaryInteropAssembly attribute with major 6 and minor 2 gives "6.2",
                        // which is used as the version subkey name under the type library's
                        // registry key.
                        newmajorminorversion = pi.MajorVersion + "." + pi.MinorVersion;
                    }
                }
                
                // A true result means a matching version is already present, so no new install is
                // needed.
                if (ValidateVersions(assem, typelibguid, newmajorminorversion))
                {
					WritetoLog("ValidateVersions returned true");
                    return false;
                }
                else
                {
					WritetoLog("ValidateVersions returned false");
                    return true;
                }
            }

            catch (Exception e)
            {
				WritetoLog("Error in IsNewPIARequired method " + e.Message + "\nError Stack: " 
					+ e.StackTrace);			
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the registered primary interop assembly loads and its version
        /// equals the bundled one, or when its display name has no version part. A missing
        /// registration, a failed load, and an older or newer version all return false.
        /// </summary>
        private bool ValidateVersions(Assembly assem, string typelibguid, string typelibversion)
        {
			WritetoLog("In Validate Version, typelibguid is " + typelibguid + 
					" and the typelibversion is " + typelibversion);
            WritetoLog("Validate Version: assem full name is " + assem.FullName);
            string currentPIAversion = GetOnlyVersionfromVersionLongString(assem.FullName);
            
            //Get the PIA file that is registered in the registry.
            string interopfileversionstring = GetExistingMMInteropFileVersion(("{"+typelibguid+"}"), typelibversion);

            // Null means there is no registered primary interop assembly name for this GUID and
            // version.
            if (interopfileversionstring == null)
            {
				WritetoLog("Validate Version: interopfileversionstring is null");
                return false;
            }

            // The assembly is named in the registry but cannot be loaded, so it is treated as
            // absent.
            if (!IsPIAInstalled(interopfileversionstring))
            {
				WritetoLog("Validate Version: IsPIAInstalled returned false for " + interopfileversionstring );				
                return false;
            }

            string installedPIAversion = GetOnlyVersionfromVersionLongString(interopfileversionstring);

            // With no Version part there is nothing to compare, so the installed assembly is
            // accepted as current.
            if (installedPIAversion == null)
            {
				WritetoLog("Validate Version: installedPIAversion is null");				
                return true;
            }

			
            
            //converting the versions to Version objects, which compare part by part
            Version newversion = new Version(currentPIAversion);
            Version existingversion = new Version(installedPIAversion);

            // Version overloads == to compare values rather than references.
            if (newversion == existingversion)
            {
				WritetoLog("Validate Version: new version " + newversion + " == exististing version " + existingversion);				
                return true;
            }
            else
            {
                // A newer or an older installed version both return false, so any version
                // difference triggers a new install.
                if (newversion > existingversion)
                {
					WritetoLog("Validate Version: new version " + newversion + " > exististing version " + existingversion);				
                    return false;
                }
                else
                {
					WritetoLog("Versions did not match, this means that there the new interop in not in the GAC");
					return false;
                }
            }
        }

        /// <summary>
        /// Loads by the full display name taken from the registry. A successful load returns true,
        /// and any exception is logged and returns false.
        /// </summary>
        private bool IsPIAInstalled(string interopfileversionstring)
        {
            try
            {
                Assembly.Load(interopfileversionstring);
            }
            catch (System.Security.SecurityException se)
            {
				WritetoLog("Error In IsPIAInstalled : SecurityException -- " + se.Message + ". Stack --> " + se.StackTrace);				
                return false;
            }
            catch (ArgumentNullException ae)
            {
				WritetoLog("Error In IsPIAInstalled : ArgumentNullException -- " + ae.Message + ". Stack --> " + ae.StackTrace);				
                return false;
            }
            catch (FileNotFoundException fnfe)
            {
				WritetoLog("Error In IsPIAInstalled : FileNotFoundException (this exception can be ignored) -- " + fnfe.Message + ". Stack --> " + fnfe.StackTrace);				
                return false;
            }
            catch (Exception e)
            {
				WritetoLog("Error In IsPIAInstalled : General Exception  -- " + e.Message + ". Stack --> " + e.StackTrace);
                return false;
            }
            return true;
        }


        private string GetOnlyVersionfromVersionLongString(string longPIAversionstring)
        {
            string[] words = longPIAversionstring.Split(',');
            foreach (string s in words)
            {
                if (s.ToLower().IndexOf("version") != -1)
                {
                    return s.Split('=')[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Walks HKEY_CLASSES_ROOT\TypeLib\{guid}\{version} and reads its
        /// PrimaryInteropAssemblyName value. If any key or the value is missing, it returns null.
        /// Each parent key is closed right after its child is opened.
        /// </summary>
        private string GetExistingMMInteropFileVersion(string guid, string version)
        {
            RegistryKey RootTypeLibKey = Registry.ClassesRoot.OpenSubKey("TypeLib");
            string interopfilename = "";
            if (RootTypeLibKey != null)
            {
                RegistryKey TypeLibKey = RootTypeLibKey.OpenSubKey(guid);
                RootTypeLibKey.Close();
                if (TypeLibKey != null)
                {
                    RegistryKey VersionKey = TypeLibKey.OpenSubKey(version);
                    TypeLibKey.Close();
                    if (VersionKey != null)
                    {
                        Object paname = VersionKey.GetValue("PrimaryInteropAssemblyName");
                        VersionKey.Close();
                        if (paname != null)
                        {
                            interopfilename = paname.ToString();
                        }
                        else
                        {
                            return null;
                        }  
                    }
                    else
                    {
                        return null;
                    }                    
                }
                else
                {
                    return null;
                }
               
            }
            else
            {
                return null;
            }
            return interopfilename;
        }

        	

		/// <summary>
		/// File.Delete does not throw for a file that does not exist, and the empty catch swallows
		/// any other error.
		/// </summary>
		private void RemoveOldRedistributableMSMFilefromCommonFiles()
		{
            try
            {
                string commonfilespath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
                foreach( string file in oldmsmfilename) {
                    File.Delete(commonfilespath + "\\Merge Modules\\" + file);
                }
            }
            catch
            { }  
		}

		/// <summary>
		/// ResourceManager(Type) looks up resources by the type's full name in the type's assembly,
		/// so the Messages class anchors the message lookups.
		/// </summary>
		private void InitializeResourceManager()
		{
			if( m_resource == null ) 
			{
				m_resource = new ResourceManager(typeof(Messages));
			}
		}

		/// <summary>
		/// Each version is removed in its own try, so a failure for one version is logged and
		/// shown, and the loop still tries the next one.
		/// </summary>
		private void RemoveOldMMInteropFileFromGAC(System.EnterpriseServices.Internal.Publish publish)
		{
			//List of versions corresponding to version of MindManager
			string [] versionlist = new string []{"6.0.664","6.1.809"};

			foreach(string version in versionlist ) {
			    // For "6.0.664" this points at the interop DLL under the old\6.0.664 subfolder of
			    // the install folder.
			    string strPATHtoRemove = string.Format("{0}Elnerex\\Interop\\old\\{1}\\Elnerex.MindManager.Interop.dll", strApplicationfolderpath , version);
			    try
				{
                    showmessage("removing: " + strPATHtoRemove);
					publish.GacRemove(strPATHtoRemove);			
				}
				catch( System.IO.FileNotFoundException exception )
				{
					// Each specific handler formats the AnyGACRemoveException resource the same
					// way, while the final catch-all uses NotypeSepecified instead.
					string message = m_resource.GetString("AnyGACRemoveException") ;
					string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
					message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
					WritetoLog(message + "\nError Stack: " + exception.StackTrace);
					ShowException(message, strCaption);
				}					
				catch( System.Security.SecurityException exception )
				{
					string message = m_resource.GetString("AnyGACRemoveException") ;
					string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
					message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
					WritetoLog(message + "\nError Stack: " + exception.StackTrace);
					ShowException(message, strCaption);
				}
				catch( System.ArgumentNullException exception )
				{
					string message = m_resource.GetString("AnyGACRemoveException") ;
					string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
					message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
					WritetoLog(message + "\nError Stack: " + exception.StackTrace);
					ShowException(message, strCaption);
				}
				catch( System.ArgumentException exception )
				{
					string message = m_resource.GetString("AnyGACRemoveException") ;
					string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
					message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
					WritetoLog(message + "\nError Stack: " + exception.StackTrace);
					ShowException(message, strCaption);
				}
				catch( System.IO.FileLoadException exception )
				{
					string message = m_resource.GetString("AnyGACRemoveException") ;
					string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
					message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
					WritetoLog(message + "\nError Stack: " + exception.StackTrace);
					ShowException(message, strCaption);
				}
				catch( System.BadImageFormatException exception )
                {
					string message = m_resource.GetString("AnyGACRemoveException") ;
					string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
					message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
					WritetoLog(message + "\nError Stack: " + exception.StackTrace);
					ShowException(message, strCaption);
				}
				catch( Exception exception )
				{
					string message = m_resource.GetString("NotypeSepecified") ;
					string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
					message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
					WritetoLog(message + "\nError Stack: " + exception.StackTrace);
					ShowException(message, strCaption);
				}
			}
		}

		/// <summary>
		/// Uses a warning icon and only an OK button, and it returns normally, so the caller
		/// carries on after the user closes it.
		/// </summary>
		private void ShowException(string strMessage, string strCaption)
		{
			MessageBox.Show(strMessage, strCaption, MessageBoxButtons.OK,MessageBoxIcon.Warning);
		}

		/// <summary>
		/// Removes the single old policy file. Any error is logged and shown as a warning and is
		/// not rethrown.
		/// </summary>
		private void RemoveOldMMpolicyFileFromGAC(System.EnterpriseServices.Internal.Publish publish)
		{
			try
			{
				string strPATHtoRemove = strApplicationfolderpath + @"Elnerex\Interop\old\policy.6.0.Elnerex.MindManager.Interop.dll";
				publish.GacRemove(strPATHtoRemove);
			}
			catch( Exception exception )
			{
				string message = m_resource.GetString("NotypeSepecified") ;
				string strCaption = m_resource.GetString("resourceCaptionName", CultureInfo.CurrentCulture);
				message = String.Format(CultureInfo.CurrentCulture,message, exception.Message, exception.StackTrace) ;
				WritetoLog(message + "\nError Stack: " + exception.StackTrace);
				ShowException(message, strCaption);
			}
		}

		/// <summary>
		/// Writes to the log file when the listener exists, and then to the installer context. Any
		/// exception, including one from a null Context, is swallowed so that logging never
		/// interrupts the install.
		/// </summary>
		private void WritetoLog(string message)
		{
			try
			{
				if( m_tracelistener != null )
				{
					m_tracelistener.WriteLine(message) ;	
				}

				Context.LogMessage(message);
			}
			catch
			{
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The designer container is disposed only on an explicit Dispose call, and not during
			// finalization.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
