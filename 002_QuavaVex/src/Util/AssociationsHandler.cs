using QuavaVex.Properties;
using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace QuavaVex.Util
{
    /// <summary>
    /// A general set of routines through which we can probably do the normal
    /// as well as the win7 registry et al routines
    /// </summary>
    public class AssociationsHandler
    {
        #region Private Constants

        /// <summary>
        /// This is the registry name, needs to be ASCII basic default
        /// chars, A-Za-z0-9 and _ - nothing more.
        /// </summary>
        private const string APPLICATION_REGISTRY_NAME = @"DesktopGold";

        /// <summary>
        /// This is the registry name, needs to be ASCII basic default
        /// chars, A-Za-z0-9 and _ - nothing more, to use for MAPI - it's different.
        /// </summary>
        private const string MAPI_REGISTRY_NAME = @"DesktopGoldMAPI";

        /// <summary>
        /// This is the app description (seen in lists of selections in Win OS)
        /// and also in the registry as FriendlyTypeName of url protocol
        /// </summary>
        private const string APPLICATION_DESCRIPTION = "QuavaVex Gold";

        // Additions for the Win7
        /// <summary>
        /// The classes 'base' key to nav to, for starting registry writes
        /// </summary>
        private const string CLASSES_BASE_KEY_NAME = @"Software\Classes\";

        /// <summary>
        /// The protocollink protocol name to display as text, when needed
        /// </summary>
        private const string URL_PROTOCOL_VALUE = @"URL:{0} Protocol";

        /// <summary>
        /// the protocol key within the HKLID, CU, CR
        /// </summary>
        private const string URL_PROTOCOL_KEY_NAME = @"URL Protocol";

        /// <summary>
        /// The 'defaulticon' subkey when creating protocol references
        /// </summary>
        private const string URL_PROTOCOL_DEFAULTICON = @"DefaultIcon";

        /// <summary>
        /// The 'command' subkey when creating protocol references
        /// </summary>
        private const string URL_PROTOCOL_COMMAND = @"Shell\Open\command";

        /// <summary>
        /// The well known location of record for 'registered applications'
        /// </summary>
        private const string REGISTERED_APPLICATIONS_KEY = @"Software\RegisteredApplications";

        /// <summary>
        /// Client application type association format
        /// </summary>
        private const string CLIENT_CAPABILITIES_FILE_ASSOCIATIONS = @"Software\Clients\{0}\{1}\Capabilities\FileAssociations";

        /// <summary>
        /// Client application type format
        /// </summary>
        private const string CLIENT_APPTYPE_KEY_BASE = @"Clients\{0}\{1}";

        /// <summary>
        /// Client applications type capabilities format
        /// </summary>
        private const string CLIENT_CAPABILITIES_ROOT_KEY_BASE = @"Software\Clients\{0}\{1}\Capabilities";

        /// <summary>
        /// Client applications type startmenu format
        /// </summary>
        private const string CLIENT_CAPABILITIES_START_KEY_BASE = @"Software\Clients\{0}\{1}\Capabilities\StartMenu";

        /// <summary>
        /// Client applications url associations key format
        /// </summary>
        private const string CLIENT_CAPABILITIES_URL_ASSOCIATION_KEY_BASE = @"Software\Clients\{0}\{1}\Capabilities\UrlAssociations";

        /// <summary>
        /// Application capabilities format
        /// </summary>
        private const string CAPABILITIES_ROOT_KEY_BASE = @"Software\{0}\Capabilities";

        /// <summary>
        /// Application capabilities start key
        /// </summary>
        private const string CAPABILITIES_START_KEY_BASE = @"Software\{0}\Capabilities\StartMenu";

        /// <summary>
        /// Application capabilities urls association key format
        /// </summary>
        private const string CAPABILITIES_URL_ASSOCIATION_KEY_BASE = @"Software\{0}\Capabilities\UrlAssociations";

        /// <summary>
        /// Application capabilities file association key format
        /// </summary>
        private const string CAPABILITIES_FILE_ASSOCIATION_KEY_BASE = @"Software\{0}\Capabilities\FileAssociations";

        /// <summary>
        /// Application root key format
        /// </summary>
        private const string APPLICATION_ROOT_KEY = @"Software\{0}\Capabilities";

        /// <summary>
        /// Application file extensions(types) capabilities set key format
        /// </summary>
        private const string APPLICATION_FILE_ASSOCIATIONS_KEY = @"Software\{0}\Capabilities\FileAssociations";

        /// <summary>
        /// Application root keyn file association format
        /// </summary>
        private const string EXPLORER_FILE_EXT_USERCHOICE = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}\UserChoice";

        /// <summary>
        /// Older style file association key for application
        /// </summary>
        private const string EXPLORER_FILE_EXT = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}\OpenWithProgids";

        /// <summary>
        /// The EXPLORER_FILE_EXT root item for below key (delete) on win7/8 etc
        /// </summary>
        private const string EXPLORER_FILE_EXT_ROOT = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}";

        /// <summary>
        /// The root key to use for MAPI which goes in the client mail supported apps with a name MAPI
        /// </summary>
        private const string MAIL_CLIENT_ROOT_FOR_MAPI = @"Software\Clients\mail\";

        #endregion Private Constants

        #region Private Properties

        public static readonly string[] CLIENT_APPTYPES = new[] { "mail", "StartMenuInternet", "Calendar", "Contacts", "Media", "News" };

        #endregion Private Properties

        #region Private Methods

        private static NLog.Logger _logger = NLog.LogManager.GetLogger("AssociationsHandler");

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Determines the target exe - not from 'me' but from my save location and the current exe name
        /// </summary>
        /// <param name="wrapInParens">wrap the path in parens</param>
        /// <returns>string target</returns>
        private static string GetTargetExe(bool wrapInParens)
        {
            return UpdateHandler.GetStubExePath(wrapInParens);
        }

        /// <summary>
        /// Determines if this is win7, compares vs the OSVersion components about the running OSplatform
        /// </summary>
        /// <returns>boolean yay true or false</returns>
        public static bool IsWindows7()
        {
            bool win7 = false;

            OperatingSystem os = Environment.OSVersion;
            if (os.Version.Major == 6 && os.Version.Minor == 1)
            {
                win7 = true;
            }

            return win7;
        }

        /// <summary>
        /// Determines if this is win8 or 8.1 OS, compares vs the OSVersion components about the running OSplatform
        /// </summary>
        /// <returns>boolean yay true or false</returns>
        public static bool IsWindows8or81()
        {
            bool win8LitePlus = false;

            OperatingSystem os = Environment.OSVersion;
            if (os.Version.Major == 6)
            {
                if (os.Version.Minor == 2 || os.Version.Minor == 3)
                {
                    win8LitePlus = true;
                }
            }

            return win8LitePlus;
        }

        /// <summary>
        /// handle the actual register worker on it's own since we need to check which os
        /// and one calls another prior to calling notify of the changes
        /// </summary>
        /// <param name="protocolName">protocol name</param>
        /// <param name="rootProtocal">the root protocol</param>
        /// <param name="appType">the appType name from within specific registry areas</param>
        /// <param name="fileTypes">The file types to register as default for this app</param>
        public static void RegisterProtocol(string protocolName, string rootProtocal, string appType, string[] fileTypes = null)
        {
            string protocolKeyName = CLASSES_BASE_KEY_NAME + protocolName;
            string progId = "DesktopGold." + rootProtocal;
            string progIdKeyName = CLASSES_BASE_KEY_NAME + progId;
            try
            {
                using (var protoKey = Registry.CurrentUser.CreateSubKey(protocolKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if(protoKey != null)
                    {
                        // Create the Key itself for Win7 see http://blogs.msdn.com/b/oldnewthing/archive/2007/10/15/5522861.aspx
                        RegisterProtocolBaseClassesKey(protocolName);
                        string friendly = String.Format(URL_PROTOCOL_VALUE, protocolName);
                        protoKey.SetValue("", friendly);

                        // register the registration to our .link type reference .url and _protocolNew which launch us
                        RegisterProtocolBaseClassesKey(progId);

                        // also register some new stuff for Win7+ (this will be ignored by Win XP)
                        //Note: The classes key is required, otherwise Windows 7 will error out 

                        //Creat the Software\Classes\
                        using (var windows7Class = Registry.CurrentUser.CreateSubKey(progIdKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                        {
                            if(windows7Class != null)
                            {
                                string friendlyTypeName = Resources.ProtocalRegFriendlyName;
                                if (!String.IsNullOrWhiteSpace(friendlyTypeName))
                                {
                                    windows7Class.SetValue("FriendlyTypeName", friendlyTypeName);
                                }
                                else { windows7Class.SetValue("FriendlyTypeName", APPLICATION_DESCRIPTION); }
                                
                                //EditFlags section
                                windows7Class.SetValue(@"EditFlags", 0x00000002, RegistryValueKind.DWord);
                            }
                        } //Revise Class Keys

                        //Leaving a just Name under Software\Client\Mail|StartMenu will allow MAPI, log and exit out etc

                        //Software\Clients
                        using (var packageRegistration = Registry.CurrentUser.CreateSubKey(@"Software\" + String.Format(CLIENT_APPTYPE_KEY_BASE, appType, APPLICATION_REGISTRY_NAME), RegistryKeyPermissionCheck.ReadWriteSubTree))
                            {
                                if(packageRegistration != null)
                                {
                                    packageRegistration.SetValue("", APPLICATION_REGISTRY_NAME);
                                }
                            }//Software\Clients\appType\appName

                        //Software/Clients
                        RegisterCapabilities(String.Format(CLIENT_APPTYPE_KEY_BASE, appType, APPLICATION_REGISTRY_NAME), protocolName, rootProtocal);
                        RegisterCapabilities(APPLICATION_REGISTRY_NAME, protocolName, rootProtocal);

                        // file association settings
                        if (fileTypes != null && fileTypes.Count() > 0)
                        {
                            foreach (var fileType in fileTypes)
                            {
                                RegisterFileAssociation(fileType, appType, progId);
                            }
                        }

                    }//Actual protocol
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while registering protocol.");
            }
        }

        /// <summary>
        /// A wrapper of the API calls into Win32 for notifying the OS of type changes, called from main window at present
        /// </summary>
        public static void NotifyOSofSettingChange()
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Win32API.SHChangeNotify(Win32API.SHCNE_ASSOCCHANGED, 0x1000, IntPtr.Zero, IntPtr.Zero);
                    System.Threading.Thread.Sleep(1);
                    Win32API.PostMessage((IntPtr)Win32API.HWND_BROADCAST, Win32API.WM_SETTINGCHANGE, IntPtr.Zero, IntPtr.Zero);
                    System.Threading.Thread.Sleep(1);
                }));

            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while notifying OS of settings change.");
            }
        }

        /// <summary>
        /// For Win7 and Win8+ we need to send an OS pop (backend only) in the case of using 'set as default' by LANRAVEX Gld,
        /// since the API-SetDefault doesn't actually work, we need to use 'something else' and so we have to send something
        /// that is the same as if we selected Default Programs (legacy) through OS register things, ugh
        /// </summary>
        public static void LaunchOSDefaultSettingsUI()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Win7
                    var os = Environment.OSVersion;
                    if (IsWindows7())
                    {
                        
                    }
                    else
                    {
                        if (IsWindows8or81())
                        {
                            // Win8 and 8.1
                            var controlPath = Environment.Is64BitOperatingSystem ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "control.exe") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "control.exe");
                            var controlArgs = "/name Microsoft.DefaultPrograms /page pageDefaultProgram\\pageAdvancedSettings?pszAppName=DesktopGold";
                            System.Diagnostics.Process.Start(controlPath, controlArgs);
                        }
                        else
                        {
                            // Win10+
                            System.Diagnostics.Process.Start("ms-settings:defaultapps");
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception while launching OS default UI.");
                }
            }));

        }

        /// <summary>
        /// Registers the protocol base keys for explorer
        /// </summary>
        /// <param name="baseKeyName">protocol key name</param>
        private static void RegisterProtocolBaseClassesKey(string baseKeyName)
        {
            string classesKeyName = CLASSES_BASE_KEY_NAME + baseKeyName;
            using (var protocolClass = Registry.CurrentUser.CreateSubKey(classesKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if(protocolClass != null)
                {
                    protocolClass.SetValue(URL_PROTOCOL_KEY_NAME, "", RegistryValueKind.String);
                }
            } // Software\Classes\__protocol__

            using (var defIcon = Registry.CurrentUser.CreateSubKey(classesKeyName + "\\" + URL_PROTOCOL_DEFAULTICON, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if(defIcon != null)
                {
                    string iconVal = String.Format("{0},0", GetTargetExe(false));
                    defIcon.SetValue("", iconVal);
                }
            } // Software\Classes\__protocol__\DefaultIcon

            using (var commandKey = Registry.CurrentUser.CreateSubKey(classesKeyName + "\\" + URL_PROTOCOL_COMMAND, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if(commandKey != null)
                {
                    string commandVal = String.Format("\"{0}\" \"%1\"", GetTargetExe(false));
                    commandKey.SetValue("", commandVal);
                }
            } // Software\Classes\__protocol__\Shell\Open\command}
        }

        /// <summary>
        /// Handles the writing to the right 'client' area, so really it is a catch all for 
        /// web, outlook and other 'apps' like internetradio and news.
        /// </summary>
        /// <param name="rootKeyName">the root that it uses: web(APPLICATION_REGISTRY_NAME), Outlook, etc</param>
        /// <param name="protocol">protocolname</param>
        /// <param name="rootProtocal">root protocol</param>
        private static void RegisterCapabilities(string rootKeyName, string protocol, string rootProtocal)
        {
            string progId = "DesktopGold." + rootProtocal;
            using (var capabilities = Registry.CurrentUser.CreateSubKey(String.Format(@"Software\{0}\Capabilities", rootKeyName), RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if(capabilities != null)
                {
                    capabilities.SetValue("ApplicationDescription", Resources.ApplicationDefaultDescription);
                        capabilities.SetValue("ApplicationIcon", GetTargetExe(false) + ",0");
                        capabilities.SetValue("ApplicationName", APPLICATION_DESCRIPTION);
                }
            }//Capabilities

            // Startmenu assoc, probably ignored in win10
            using (var startMenu = Registry.CurrentUser.CreateSubKey(String.Format(@"Software\{0}\Capabilities\StartMenu", rootKeyName), RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if(startMenu != null)
                {
                    startMenu.SetValue(protocol, progId);
                   }
            }//Capabilities\StartMenu

            // specific it's a url assoc
            using (var urlAssociations = Registry.CurrentUser.CreateSubKey(String.Format(@"Software\{0}\Capabilities\UrlAssociations", rootKeyName), RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if(urlAssociations != null)
                {
                    urlAssociations.SetValue(protocol, progId);
                }
            }//Capabilities\StartMenu\UrlAssociations}

            // additional client registration requirements so default browser works
            using (var registeredApplications = Registry.CurrentUser.CreateSubKey(REGISTERED_APPLICATIONS_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if(registeredApplications != null)
                {
                    registeredApplications.SetValue(APPLICATION_REGISTRY_NAME, String.Format(@"Software\{0}\Capabilities", APPLICATION_REGISTRY_NAME));
                }
            }//registeredApplications
        }

        /// <summary>
        /// Registers any newly passed file type as .x or x for the application in 'my location', DesktopGold
        /// we first put the DesktopGold.protocol in the default, then we set the application extention in openWithProgids 
        /// as a child of the Software\Classes\.x (as well as writing the ProgId that we made, DesktopGold.newtopenee
        /// 
        /// We register some record(s) for the Win7/8 - the UserChoice family reference.
        /// 
        /// On win7/8 you cannont write directly to UserChoice but must DeleteSubKey then plop some thing right into the base
        /// of the app's privat area, in this case it's DesktopGold so we create a UserChoice in there with the Progid we
        /// want to basically set the default.  
        /// 
        /// useful dtatistic... The 'registered applications' stuff is on top of the 'you set it as default' DWIM- EW, so the first
        /// file type to the 'set default' will automatically set itself as default. 
        /// (eg -win8.1 after dwim, taskbar search says Internet explorer for "ms-desktop:", graph char says DesktopGold but
        ///     tipsy - internetexplorer wiht a chip hovering about, so when we call the defaults settings, the system now knows
        ///     we are both default and 'registered applications' so that will likely be enough to set it always, but not use
        ///     default icon.  One could possibly force applications to use defauls only by wiping out others in classes\.x\oldstuff.
        /// Tested on Win7, Win8.1 don't know about 10, and found that setting it up manually, it makes it default but has no effect
        ///  (because of DWIM and because of a registered Applications key entry is all that's needed.) Well I think it did... No didn't.
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="appType"></param>
        /// <param name="desktopAppID"></param>
        private static void RegisterFileAssociation(string extension, string appType, string desktopAppID)
        {
            try
            {
                // Check that the name is one that we want to process, user generated etc
                int dotCount = extension.Count(x => x == '.');

                if (dotCount > 1)   //happens it would be '..'
                {
                    return;
                }
                else
                {
                    if (dotCount == 0) //no '.' in the segment
                    {
                        extension = @"." + extension;
                    }
                }

                string keyName = CLASSES_BASE_KEY_NAME + extension;
                using (var newOrReuseLeafKeyForRegisty = Registry.CurrentUser.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (newOrReuseLeafKeyForRegisty != null)
                    {
                        //Software\Classes\.ext
                        newOrReuseLeafKeyForRegisty.SetValue("", desktopAppID);
                        //Set the 'extension open with' with the ProgID but not at the root (as no stomping)
                        using (var openWithRef = newOrReuseLeafKeyForRegisty.CreateSubKey(@"OpenWithProgids"))
                        {
                            openWithRef.SetValue(desktopAppID, "", RegistryValueKind.String);
                        } // Software\Classes\.ext\OpenWithProgIds
                    }
                }//leafKeyForRegisty

                //Win7 and later show everything you want under.  Do this only on a FileAssocation
                //Don't touch base key (DesktopGold)

                using (var windows7Assoc = Registry.CurrentUser.CreateSubKey(String.Format(EXPLORER_FILE_EXT, extension), RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if(windows7Assoc != null)
                    {
                        windows7Assoc.SetValue(desktopAppID, new byte[0], RegistryValueKind.None);
                    }
                }

                if (IsWindows7())
                {
                    using (var existingVal = Registry.CurrentUser.OpenSubKey(String.Format(EXPLORER_FILE_EXT_ROOT, extension), true))
                    {
                        if(existingVal != null)
                        {
                            existingVal.DeleteSubKey("UserChoice", false);
                        }
                    }

                    using (var newOrReuse = Registry.CurrentUser.CreateSubKey(String.Format(EXPLORER_FILE_EXT_USERCHOICE, extension), RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (newOrReuse != null)
                        {
                            newOrReuse.SetValue("Progid", desktopAppID, RegistryValueKind.String);
                        }
                    } // Software\..\Explorer\FileExts\...\UserChoice
                }

                //set 'my selected exes' more not win particular
                using (var assoc = Registry.CurrentUser.CreateSubKey(String.Format(@"Software\{0}\Capabilities\FileAssociations", APPLICATION_REGISTRY_NAME), RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if(assoc != null)
                    {
                        assoc.SetValue(extension, desktopAppID);
                    }
                }

                if (CLIENT_APPTYPES.Contains(appType, StringComparer.OrdinalIgnoreCase))
                {
                    using (var iterExes = Registry.CurrentUser.CreateSubKey(String.Format(@"Software\Clients\{0}\{1}\Capabilities\FileAssociations", appType, APPLICATION_REGISTRY_NAME), RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if(iterExes != null)
                        {
                            iterExes.SetValue(extension, desktopAppID);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while setting file extension defaulting.");
            }
        }

        /// <summary>
        /// Registers MAPI information as well as making MAPI as the default mail handler when the second arg is called by default,
        /// allowing two different calls.
        /// </summary>
        /// <param name="registerDefault">Whether or not to set default hooks (X) for software\Clients... keys()</param>
        public static void RegisterMAPI(bool registerDefault = true)
        {
            try
            {
                if (registerDefault)
                {
                    using (var clientsMail = Registry.CurrentUser.CreateSubKey(MAIL_CLIENT_ROOT_FOR_MAPI, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (clientsMail != null)
                        {
                            clientsMail.SetValue("", MAPI_REGISTRY_NAME);
                        }
                    }
                }

                // Create Software\Clients\mail\DesktopGoldMAPI reference
                using (var specificClientMail = Registry.CurrentUser.CreateSubKey(@"Software\Clients\mail\" + MAPI_REGISTRY_NAME, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    string localMapiDll = Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), @"QuavaVex");
                    localMapiDll = Path.Combine(localMapiDll, @"DesktopGoldMAPI.dll");

                    specificClientMail.SetValue("DLLPath", localMapiDll);
                    specificClientMail.SetValue("", APPLICATION_DESCRIPTION);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while registering MAPI.");
            }
        }
        #endregion Public Methods
    }
}
