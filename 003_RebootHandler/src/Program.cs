/*
 * Runs once as a console entry point. It logs its start and makes sure a desktop shortcut to the
 * local web interface exists. It then asks a PowerShell command whether an installation should
 * continue. Only when that command answers yes from a local address, and the current Windows user
 * is not a limited one, does it open the browser on the local web interface.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.Principal;

namespace RebootHandler
{
    class Program
    {
        /// <summary>
        /// Expects the command's first output to be a bool and its second an address string;
        /// returns true only when the bool is true and the address looks local.
        /// </summary>
        private static bool ContinueInstall(){
            Logger.log(Logger.LogType.Debug, "Check continue install ");
            using PowerShell ps = PowerShell.Create();
            bool continueInstall = false;
            bool isLocal = false;
            ps.Commands.AddCommand("Get-DivarIpInstallStatus");
            try
            {
                var result = ps.Invoke();
                if (!ps.HadErrors)
                {
                    // Fewer than two results, or results of other types, throw here and land in
                    // the catch, which leaves the result false.
                    continueInstall = (bool)result[0].BaseObject;
                    string remoteAddress = (string)result[1].BaseObject;
                    // This is a substring test, so address text that merely contains one of these
                    // loopback forms, for example with a port appended, counts as local.
                    if (new string[] { "::1", "127.0.0.1", "localhost" }.Any(s => remoteAddress.Contains(s)))
                    {
                        isLocal = true;
                        Logger.log(Logger.LogType.Debug, "found with address "+remoteAddress+" and continue install " + continueInstall);
                    }
                    else
                    {
                        Logger.log(Logger.LogType.Debug, "not found with address " + remoteAddress + " and continue install " + continueInstall);
                    }
                }
                else
                {
                    // When HadErrors is set, only the first error record is logged and false is
                    // returned.
                    Logger.log(Logger.LogType.Error, "Error on ps execute: " + ps.Streams.Error[0]);
                }
            }
            catch (Exception ex)
            {
                Logger.log(Logger.LogType.Error, "Error on ps execute: " + ex.Message);
            }
            // Both flags must hold; every error path leaves them false.
            return continueInstall && isLocal;
        }

        private static bool KioskModeActive()
        {
            string loggedInUser = WindowsIdentity.GetCurrent().Name;
            // This is a case-sensitive substring test on the domain-qualified account name, so any
            // account whose name contains "limited" counts as kiosk mode.
            if (loggedInUser.Contains("limited"))
            {
                Logger.log(Logger.LogType.Debug, "Limited user active");
                return true;
            }
            Logger.log(Logger.LogType.Debug, "User logged in: "+ loggedInUser);
            return false;
        }

        protected static void CreateDesktopShortCut()
        {
            var shortcutFileName = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\Divar IP Software Center.lnk";
            Logger.log(Logger.LogType.Debug, "Link on desktop path: " + shortcutFileName);
            // An existing shortcut is left untouched, so repeated runs do not rewrite it.
            if (File.Exists(shortcutFileName))
            {
                Logger.log(Logger.LogType.Debug, "Link to Divar IP Softwarecenter exists");
                return;
            }
            // Uses the Windows Script Host COM object to write the .lnk file. The shortcut
            // launches the browser from Program Files (x86) with the local web address as its
            // argument.
            var shell = new IWshRuntimeLibrary.WshShell();
            var shortcut = shell.CreateShortcut(shortcutFileName) as IWshRuntimeLibrary.IWshShortcut;
            shortcut.TargetPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Microsoft\\Edge\\Application\\msedge.exe";
            shortcut.Arguments = "https://localhost:44312";
            shortcut.IconLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Ixdalin\\DivarIP\\misc\\dsc.ico";
            shortcut.Save();
            Logger.log(Logger.LogType.Info, "Link to Divar IP Softwarecenter created.");
        }
        static void Main(string[] args)
        {
            Logger.log(Logger.LogType.Info, "Reboot Handler started");
            CreateDesktopShortCut();
            // && short-circuits, so the user check and its log line run only when the install
            // status allows continuing.
            if (ContinueInstall() && !KioskModeActive())
            {
                PowerShell ps = PowerShell.Create();
                ps.AddCommand("Start-Process");
                // The path is wrapped in double quotes because it contains spaces.
                ps.AddArgument(@"""C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe""");
                ps.AddParameter("ArgumentList","https://localhost:44312");
                // Neither the output nor the errors of Invoke are inspected, so the next log line
                // is written whether or not the browser started.
                ps.Invoke();
                Logger.log(Logger.LogType.Debug, "Starting Software Center");
            }
            else
            {
                Logger.log(Logger.LogType.Debug, "Starting Software Center not necessary");
            }
        }
    }
}
