/*
 * Static settings for the setup: the package source, the management website's ports and paths, the
 * limited user account, and fixed names and paths. The package source exists as soon as the class
 * is first used. The website and limited-user objects stay null until InitializeWebsiteSettings
 * and InitializeLimitedSettings run, and calling either again replaces the object.
 * SetAutostartOnce reads s_website.HttpsPort, so it needs InitializeWebsiteSettings to have run
 * first.
 */
using System;
using Microsoft.Win32;

namespace Setup_DSC
{
    class Settings
    {
        #region Protected Members

        protected static PackageSource s_initialPackageSource = new PackageSource("DIPTest", "DivarIP", "C:\\Temp\\DIPTest.json");
        protected static Website s_website; 
        protected static UserSettings s_limitedUser;  

        #endregion

        #region Constants

        public static string s_applicationPoolName = "DipMgmtAppPool";
        public static string s_swCenterBundle = "Publish.zip";
        public static string s_initialParentProcess = "ApplianceFinder.exe";
        public static string s_msEdgePath = "C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe";

        public static void InitializeWebsiteSettings()
        {  
            s_website = new Website();

            // These override Website's defaults of 80 and 443.
            s_website.HttpPort = 62094;
            s_website.HttpsPort = 44312;

            s_website.Name = "DivarIpManagementApi";

            // Resolves under the machine-wide application data folder, e.g.
            // C:\ProgramData\Ixdalin\DivarIP\inetpub on a default install.
            s_website.PhysicalPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixdalin\\DivarIP\\inetpub";
            s_website.ConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixdalin\\DivarIP\\config";
            // This is a fixed absolute path, while the two paths above follow the machine's common
            // application data folder.
            s_website.TempPath = "C:\\temp\\DivarIP";
        }

        public static void InitializeLimitedSettings()
        {        
            // The password is empty, and the UserSettings constructor derives the root folder
            // C:\Users\limited from the name.
            s_limitedUser = new UserSettings("limited", string.Empty)
            {
               Installer = "Setup_LimitedUser.exe"
            };
        }

        public static void SetAutostartOnce()
        {
            Registry.SetValue(Registry.CurrentUser.ToString() + "\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", "*!OpenDSC", s_msEdgePath + " https://localhost:" + s_website.HttpsPort);
        }

        #endregion


        #region Accessors

        public static Website dipWebsite
        {
            get
            {
                return s_website;
            }
        }
        public static UserSettings limitedUser
        {
            get
            {
                return s_limitedUser;
            }
        }
        #endregion 
    }
}
