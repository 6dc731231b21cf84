/*
 * Three cmdlets query and select the system mode and compare package versions through Find-Package
 * and Get-Package. Get-DivarIpSystemModes lists the modes Find-Package reports and marks the one
 * stored in Configuration as installed, adding it when it is not listed. Get-DivarIpPackageInfo
 * collects installed versions with Get-Package for the DivarIP provider and pairs them with the
 * versions found in the PackageList source; Install-DivarIpPackages consumes its output.
 * Set-DivarIpSystemMode runs Get-DivarIpSystemModes, chooses a version, and stores the pair only
 * when it appears in that list.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace DivarIpCmdLet
{
    [Cmdlet(VerbsCommon.Get, "DivarIpSystemModes")]
    public class GetSystemModes : Cmdlet
    {
        /// <summary>
        /// Output record of Get-DivarIpSystemModes; Installed is true only for the entry that
        /// matches both the stored name and the stored version.
        /// </summary>
        internal struct SystemModeInfo
        {
            public String Name;
            public String GuiName;
            public Version Version;
            public bool Installed;
        }
        protected sealed override void ProcessRecord()
        {
            Logger.log(Logger.LogType.Debug, "Requesting Get-SystemMode");

            var configurationSettings = new Configuration();
            using PowerShell ps = PowerShell.Create();
            var command = new Command("Find-Package");
            command.Parameters.Add(Constants.ListSystemModes);
            ps.Commands.AddCommand(command);
            Collection<PSObject> psOutput = ps.Invoke();
            // Errors are forwarded as non-terminating records and nothing else is written, so
            // callers receive an empty result.
            if (ps.HadErrors)
            {
                foreach (ErrorRecord error in ps.Streams.Error) WriteError(error);
                return;
            }
            bool installedModeFound = false;
            foreach (PSObject current in psOutput)
            {
                // Entries without a Name or Version value, or whose Version does not parse, are
                // skipped silently.
                if (current.Members["Name"].Value != null
                    && current.Members["Version"].Value != null)
                {
                    Version version;
                    if (Version.TryParse(current.Members["Version"].Value.ToString(), out version))
                    {
                                String guiName;
                                // Build GUI name
                                if (current.Members["Summary"] != null && current.Members["Summary"].Value != null)
                                {
                                    guiName = current.Members["Summary"].Value.ToString();
                                }
                                else
                                {
                                    guiName = current.Members["Name"].Value.ToString();
                                }
                                String name = current.Members["Name"].Value.ToString();
                                // Version equality compares all components, so a stored 1.2 does
                                // not match a listed 1.2.0.
                                bool installed = configurationSettings.SystemMode == name && configurationSettings.SystemModeVersion == version;
                                if (installed)
                                {
                                    installedModeFound = true;
                                }

                                WriteObject(new SystemModeInfo
                                {
                                    Name = name,
                                    GuiName = guiName,
                                    Version = version,
                                    Installed = installed
                                });
                            }
                }
            }
            // If a currently installed mode is not found in the package list, explicitly return it
            if (!installedModeFound && (!string.IsNullOrEmpty(configurationSettings.SystemMode)))
            {
                // GuiName stays null in this entry. It still lets Set-DivarIpSystemMode accept the
                // stored name and version.
                WriteObject(new SystemModeInfo
                {
                    Name = configurationSettings.SystemMode,
                    Version = configurationSettings.SystemModeVersion,
                    Installed = true
                });
            }                                
        }
    }

    [Cmdlet(VerbsCommon.Get, "DivarIpPackageInfo")]
    public class GetPackageInfo : Cmdlet
    {
        /// <summary>
        /// InstalledVersion is null for a package found only in the source; every entry that is
        /// output has AvailableVersion set.
        /// </summary>
        internal struct VersionInfo
        {
          public String Name;
          public String GuiName;
          public Version InstalledVersion;
          public Version AvailableVersion;
        }

        #region Parameters
        /// <summary>
        /// Optional. When empty, the stored mode and version are used; when given, ModeVersion is
        /// required as well.
        /// </summary>
        [Parameter(Position = 0,Mandatory = false, ValueFromPipeline = true)]
        public String Mode
        {
            get;
            set;
        }
        [Parameter(Position = 1,Mandatory = false, ValueFromPipeline = true)]
        public String ModeVersion
        {
            get;
            set;
        }
        #endregion

        protected sealed override void ProcessRecord()
        {
            Logger.log(Logger.LogType.Debug, "Requesting PackageInfo ");

            if (string.IsNullOrEmpty(Mode))
            {
                var config = new Configuration();
                Mode = config.SystemMode;
                // A stored mode with no version element reads as 0.0, so this check fails only on
                // an empty Mode.
                ModeVersion = config.SystemModeVersion.ToString();
                if (string.IsNullOrEmpty(Mode) || string.IsNullOrEmpty(ModeVersion))
                {
                    Logger.log(Logger.LogType.Debug, "No mode installed.");
                    throw new RuntimeException("No mode installed.");
                }
            }
            else if(string.IsNullOrEmpty(ModeVersion))
            {
                Logger.log(Logger.LogType.Debug, "Mode specified without corresponding ModeVersion.");
                throw new ArgumentException("Mode specified without corresponding ModeVersion.", "ModeVersion");
            }

            //Create command for search of installed packages
            using var ps = PowerShell.Create();
            var command = new Command("Get-Package");
            command.Parameters.Add(Constants.ProviderNameOption, Constants.ProviderNameValue);
            command.Parameters.Add(Constants.SystemModeOption, Mode);
            command.Parameters.Add(Constants.SystemModeVersionOption, ModeVersion);
            ps.Commands.AddCommand(command);
            Collection<PSObject> psOutput = ps.Invoke();
            if (ps.HadErrors)
            {
                foreach (ErrorRecord error in ps.Streams.Error) WriteError(error);
                return;
            }
            // Keyed by the raw Name value object, so lookups rely on its Equals, which for strings
            // is exact, case-sensitive text; a repeated name keeps the last entry.
            Dictionary < Object, VersionInfo > info = new Dictionary<Object, VersionInfo>();
            foreach (PSObject current in psOutput)
            {
                // An installed package without a version aborts the whole cmdlet with no output.
                if (current.Members["Version"].Value != null)
                {
                  // Build GUI name
                  String guiName;
                    if (current.Members["Summary"].Value != null)
                    {
                        guiName = current.Members["Summary"].Value.ToString();
                    }
                    else
                    {
                        guiName = current.Members["Name"].Value.ToString();
                    }

                    // new Version throws on text that is not a version, which ends the cmdlet
                    // before anything is written.
                    info[current.Members["Name"].Value] = new VersionInfo
                        {
                          Name = current.Members["Name"].Value.ToString(),
                          GuiName = guiName,
                          InstalledVersion = new Version(current.Members["Version"].Value.ToString()),
                          AvailableVersion = null
                        };
                }
                else
                {
                    throw new RuntimeException("Cannot determine installed version of already installed component.");
                }
            }
            //now create command for search of packages available in the source
            ps.Commands.Clear();
            command = new Command("Find-Package");
            command.Parameters.Add(Constants.SourceOption, Constants.SourceValue);
            command.Parameters.Add(Constants.ProviderNameOption, Constants.ProviderNameValue);
            command.Parameters.Add(Constants.SystemModeOption, Mode);
            command.Parameters.Add(Constants.SystemModeVersionOption, ModeVersion);
            ps.Commands.AddCommand(command);
            psOutput = ps.Invoke();
            if (ps.HadErrors)
            {
                foreach (ErrorRecord error in ps.Streams.Error) WriteError(error);
                return;
            }
            List<VersionInfo> ret = new List<VersionInfo>();
            foreach (PSObject current in psOutput)
            {
                VersionInfo currentVersionInfo;
                // An installed package gets its AvailableVersion filled in. For example, X with
                // 1.0 installed and sources X 1.1 and Y 2.0 give X (1.0 installed, 1.1 available)
                // and Y (none installed, 2.0 available).
                if (info.ContainsKey(current.Members["Name"].Value))
                {
                    VersionInfo installedVersion = info[current.Members["Name"].Value];
                    installedVersion.AvailableVersion = new Version(current.Members["Version"].Value.ToString());
                    // VersionInfo is a struct, so the changed copy has to be stored back into the
                    // dictionary.
                    info[current.Members["Name"].Value] = installedVersion;
                    
                    currentVersionInfo = installedVersion;
                }
                else
                {
                  // Build GUI name
                  String guiName;
                  if (current.Members["Summary"].Value != null)
                  {
                      guiName = current.Members["Summary"].Value.ToString();
                  }
                  else
                  {
                      guiName = current.Members["Name"].Value.ToString();
                  }

                    currentVersionInfo = new VersionInfo
                    {
                      Name = current.Members["Name"].Value.ToString(),
                      GuiName = guiName,
                      InstalledVersion = null,
                      AvailableVersion = new Version(current.Members["Version"].Value.ToString()),
                    };
                    info[current.Members["Name"].Value] = currentVersionInfo;
                }
                // Only packages found in the source are output; an installed package absent from
                // the source is never written. Results are buffered, so an exception in this loop
                // writes nothing.
                ret.Add(currentVersionInfo);
            }

            foreach (VersionInfo vInfo in ret)
            {
              WriteObject(vInfo);
            }
        }
    }
    
    [Cmdlet(VerbsCommon.Set, "DivarIpSystemMode")]
    public class SetSystemMode: Cmdlet
    {
        #region Parameters
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true)]
        public string Name
        {
            get;
            set;
        }

        [Parameter(Position = 1, Mandatory = false, ValueFromPipeline = true)]
        public string Version
        {
            get;
            set;
        }

        /// <summary>
        /// IsPresent is false when the switch is omitted, which keeps Configuration's checks
        /// against mode changes and downgrades active.
        /// </summary>
        [Parameter]
        public SwitchParameter Force;

        #endregion
        protected sealed override void ProcessRecord()
        {
            Logger.log(Logger.LogType.Debug, "Setting system mode " + Name + " with version " + Version);
            // Copied into a List because it is scanned twice below.
            var systemModes = new GetSystemModes().Invoke<GetSystemModes.SystemModeInfo>();
            var modes = new List<GetSystemModes.SystemModeInfo>(systemModes);
            Version version = null;
            if (string.IsNullOrEmpty(Version))
            {
                // Take latest version
                foreach (var current in modes)
                {
                    if (current.Name == Name)
                    {
                        if (version == null || version < current.Version)
                        {
                            version = current.Version;
                        }
                    }
                }
            }
            else
            {
                // TryParse needs at least major.minor, so 1 on its own is rejected.
                if (!System.Version.TryParse(Version, out version))
                {
                    Logger.log(Logger.LogType.Error, "Setting system mode failed. Invalid version format" + Version);
                    throw new ArgumentException("Invalid version format.", "Version");
                }
            }

            foreach (var current in modes)
            {
                // Only an exact name and version pair from Get-DivarIpSystemModes is accepted,
                // including a stored mode appended there.
                if (current.Name == Name && current.Version == version)
                {
                    var config = new Configuration();
                    // Without Force, Configuration raises ArgumentException for a mode change or a
                    // lower version.
                    config.SetSystemMode(Name, version, Force.IsPresent);

                    Logger.log(Logger.LogType.Info, "Setting system mode successful.");
                    return;
                }
            }
            Logger.log(Logger.LogType.Error, "Unknown system mode: " + Name + " " + Version);
            throw new InvalidOperationException("Unknown system mode: " + Name + " " + Version);
        }
    }

}
