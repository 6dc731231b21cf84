/*
 * Provides PowerShell cmdlets for a DivarIP appliance: unpacking a firmware bundle into
 * c:\IxdalinAppliance, installing packages for the configured system mode, and reading or writing
 * an install status. The cmdlets share state only through two classes. Configuration persists
 * mode, version, reboot flag and remote host in an XML file under CommonApplicationData. The
 * static Logger writes timestamped lines to rotating files and to the console. Package and archive
 * work runs in a nested PowerShell instance, and any error it reports is written to the output and
 * then thrown as a RuntimeException. Install-DivarIpPackages relies on Get-DivarIpPackageInfo to
 * decide which packages need installing.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Xml;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;


namespace DivarIpCmdLet
{
    /// <summary>
    /// Replaces c:\IxdalinAppliance with a fresh extraction of the firmware bundle. The previous
    /// folder is kept as the only backup, and any older backup is deleted first.
    /// </summary>
    [Cmdlet(VerbsData.Expand, "DivarIpFwFile")]
    public class ExpandFWFile : Cmdlet
    {
        /// <summary>
        /// Mandatory and positional, so the path can be given first without its name; ProcessRecord
        /// rejects a path that is not an existing file before it touches any folder.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the location of the FW File")]
        public string Location
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to false, so the temp extraction folder is deleted after a successful unzip; on
        /// any failure it stays in place whatever this flag says.
        /// </summary>
        [Parameter(Position = 1, Mandatory = false,
            ValueFromPipeline = true,
            HelpMessage = "Keep the temp folder where the extracted FW file is stored (debugging purposes only)")]
        public bool KeepTemp
        {
            get;
            set;
        }
        protected sealed override void ProcessRecord()
        {
            WriteVerbose("Calling extract FW File");
            // Fixed paths on drive C: tmpLocation receives the native extraction, finalLocation
            // the unzipped result, and bakLocation the previous finalLocation.
            String tmpLocation = @"c:\temp\IxdalinAppliance";
            String bakLocation = @"c:\IxdalinAppliance_old";
            String finalLocation = @"c:\IxdalinAppliance";
            if (!File.Exists(Location))
            {
                throw new RuntimeException("Cannot determine file at Location: " + Location);
            }
            // The older backup is removed first because Directory.Move below throws when its
            // destination already exists.
            if (Directory.Exists(bakLocation))
            {
                WriteVerbose("Delete old folder: " + bakLocation);
                Directory.Delete(bakLocation, true);
            }
            // Clears leftovers from an earlier run, for example one started with KeepTemp, so the
            // native step starts from an empty directory.
            if (Directory.Exists(tmpLocation))
            {
                WriteVerbose("Delete tmp folder: " + tmpLocation);
                Directory.Delete(tmpLocation, true);
            }
            // Location was checked above. On any later failure, the previous content exists only
            // under bakLocation.
            if (Directory.Exists(finalLocation))
            {
                WriteVerbose("Move current folder " + finalLocation + " to " + bakLocation);
                Directory.Move(finalLocation, bakLocation);
            }
            WriteVerbose("Create tmp folder " + tmpLocation);
            Directory.CreateDirectory(tmpLocation);
            if (File.Exists(Location))
            {
                try
                {
                    // See if FW file can be extracted and check signature of DLL
                    WriteVerbose("Start extracting FW file and checking signature");
                    // The native extractor receives the bundle path and the temp folder. Any
                    // nonzero status, such as 3, becomes a RuntimeException that the catch below
                    // reports and rethrows.
                    ushort ret = NativeCall.ExpandFwFile(Location, tmpLocation);

                    WriteVerbose("Return Value: " + ret.ToString());
                    
                    if (ret != 0)
                    {
                        throw new RuntimeException("Error " + ret.ToString() + " happened during fw file extract");
                    }
          }
                catch (Exception e)
                {
                    // The warning carries the path and the message, so the caller sees them even
                    // when the exception is handled further up. The temp folder is left behind.
                    WriteWarning("Cannot extract FW File" + Location + 
                      " Error: " + e.Message);
                    throw;
                }


                WriteVerbose("FW file extracted, signature is valid. Start unzipping.");
                // Expects the native step to leave IxdalinAppliance.zip directly in tmpLocation.
                // Expand-Archive runs in its own PowerShell instance.
                using PowerShell powerShellInstance = PowerShell.Create();
                Command cmd = new Command("Expand-Archive");
                cmd.Parameters.Add("Path", tmpLocation + "/IxdalinAppliance.zip");
                // finalLocation was moved away above, so Expand-Archive creates it anew and it
                // holds only the archive's content.
                cmd.Parameters.Add("DestinationPath", finalLocation);

                WriteVerbose("Calling cmdlet: " + cmd.ToString());
                powerShellInstance.Commands.AddCommand(cmd);
                Collection<PSObject> psOutput = powerShellInstance.Invoke();

                // HadErrors is also set by non-terminating errors. All error records go to the
                // pipeline as one list, and the first record's text becomes the exception; the
                // temp folder is not deleted on this path.
                if (powerShellInstance.HadErrors)
                {
                    WriteObject(powerShellInstance.Streams.Error.ToList());
                    throw new RuntimeException(powerShellInstance.Streams.Error[0].ToString());
                }
                // The output collection is written as a single object rather than enumerated.
                WriteObject(psOutput);
                if (!KeepTemp)
                {
                    Directory.Delete(tmpLocation, true);
                }
            }
            else
            {
                throw new RuntimeException("Cannot determine file at Location: " + Location);
            }
        }
    }

    /// <summary>
    /// A process-wide logger with every write serialized by m_lockobject. A new file starts when
    /// none is open or when the next line would pass 50 MB. At most 25 files are kept, and the
    /// oldest time stamps are removed first.
    /// </summary>
    public class Logger
    {
        public enum LogType
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        };

        /// <summary>
        /// 52428800 is 50 × 1024 × 1024. It is compared with a running count of characters written,
        /// not of encoded bytes.
        /// </summary>
        private const int c_maxFileSize = 52428800;  //50MB
        /// <summary>
        /// The newly opened file counts toward this limit, so 25 files on disk plus a new one lead
        /// to one deletion.
        /// </summary>
        private const int c_maxFileCount = 25;

        /// <summary>
        /// Used both to build file names and to parse them back, so the first 19 characters of each
        /// log name must be a time in this layout.
        /// </summary>
        private const string c_dateTimeString = "yyyy-MM-dd_HH-mm-ss";
        /// <summary>
        /// A fixed culture makes TryParseExact independent of the machine's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo c_enUs = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Null until the first log call opens a file, and null again after Close or after a failed
        /// open.
        /// </summary>
        private static StreamWriter m_logWriter = null;
        private static readonly Object m_lockobject = new Object();
        /// <summary>
        /// Characters plus line breaks written to the current file since it was opened; reset to 0
        /// whenever a new file starts.
        /// </summary>
        private static long s_currentDataSize = 0;

        /// <summary>
        /// After Close, the next log call opens a new file named for its own time rather than
        /// reopening the old one.
        /// </summary>
        public  static void Close()
        {
            if (m_logWriter != null)
            {
                m_logWriter.Close();
                m_logWriter = null;
            }
        }

        /// <summary>
        /// The shorter overloads forward to the full log with Debug type, a null context, or both;
        /// a null context leaves that field out of the line.
        /// </summary>
        public static void log(String message)
        {
            log(LogType.Debug, null, message);
        }

        public static void log(String context, String message)
        {
            log(LogType.Debug, context, message);
        }

        public static void log(LogType type, String message)
        {
            log(type, null, message);
        }

        /// <summary>
        /// Reports failure instead of throwing, so logging goes on after a console warning;
        /// CreateDirectory also succeeds when the folder already exists.
        /// </summary>
        private static bool createLogDirectory(string logFileLocation)
        {
            try
            {
                Directory.CreateDirectory(logFileLocation);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries three times to open the StreamWriter, sleeping 500 ms after each failure, while the
        /// caller holds m_lockobject. If it still fails, m_logWriter is null, lines only reach the
        /// console, and the next log call tries again. The header line records the assembly version.
        /// </summary>
        private static void createLogFile(string logFileName, bool append)
        {
            if (m_logWriter != null)
                m_logWriter.Close();

            bool openFile = true;
            for (int attempt = 0; openFile && attempt < 3; attempt++)
            {
                try
                {
                    m_logWriter = new StreamWriter(logFileName, append);
                    openFile = false;

                    // openFile is already false when the header is written, so a failure here sets
                    // m_logWriter to null without another attempt.
                    string package = String.Format("{0};[{1}];{2}", DateTime.Now.ToString(), LogType.Info, Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    m_logWriter.WriteLine(package);
                }
                catch
                {
                    m_logWriter = null;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// The name is the location, then the time in c_dateTimeString layout, then _DipCmd.log, so
        /// names have a resolution of one second.
        /// </summary>
        private static string getLogFileString(string logFileLocation, DateTime dt)
        {
            return logFileLocation + dt.ToString(c_dateTimeString) + "_DipCmd.log";
        }

        public static void log(LogType type, String context, String message)
        {
            lock (m_lockobject)
            { 
                DateTime current = DateTime.Now;
                // The line layout is time;[Type];context;message. For example, type Info, no
                // context and message ok give <time>;[Info];ok.
                string package = String.Format("{0};[{1}];{2}{3}",
                                                current.ToString(c_dateTimeString),
                                                type.ToString(),
                                                (context == null) ? ("") : (context + ";"),
                                                message);
                // Adds 2 for the CR LF that WriteLine appends on Windows, so a 98-character line
                // counts as 100.
                int currentPackageSize = package.Length + 2;
                // A new file starts on the first call after startup or Close, or when this line
                // would pass c_maxFileSize. For example, at 52428750 a 60-character line gives
                // 52428810 and forces rotation.
                if ((m_logWriter == null) || (s_currentDataSize + (currentPackageSize) > c_maxFileSize))
                {
                    string logFileLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Ixdalin\DivarIP\log";
                    // Slashes are normalized to / and a trailing one is stripped; exactly one is
                    // appended again after the directory is created.
                    logFileLocation = logFileLocation.Replace('\\', '/');
                    if (logFileLocation.EndsWith("/"))
                        logFileLocation = logFileLocation.Substring(0, logFileLocation.Length - 1);
                    if (!createLogDirectory(logFileLocation))
                        Console.Error.WriteLine("Cannot write to log directory {0}", logFileLocation);
                    logFileLocation += "/";
                    //read directoy and get all file with the correct name
                    DirectoryInfo dir = new DirectoryInfo(logFileLocation);
                    // If the directory could not be created, the list is empty and only the new
                    // file counts.
                    FileInfo[] logfiles = dir.Exists ? dir.GetFiles() : new FileInfo[0];
                    List<DateTime> filesList = new List<DateTime>();
                    foreach (FileInfo filename in logfiles)
                    {
                        DateTime dt;
                        // Only names that contain DipCmd and whose first 19 characters parse as a
                        // time are counted, so other files in the folder are not deleted.
                        if (filename.Name.Contains("DipCmd") &&
                            DateTime.TryParseExact(filename.Name.Substring(0, c_dateTimeString.Length), c_dateTimeString, c_enUs, System.Globalization.DateTimeStyles.None, out dt))
                            filesList.Add(dt);
                    }

                    string logFileName = getLogFileString(logFileLocation, current);
                    // Both branches do the same: they reset the size, open a file named for the
                    // current time (truncating any file with that name), and add that time so the
                    // new file counts toward the limit.
                    if (m_logWriter == null)
                    {
                        s_currentDataSize = 0;
                        createLogFile(logFileName, false);
                        filesList.Add(current);
                    }
                    else if (s_currentDataSize + currentPackageSize > c_maxFileSize)
                    {
                        s_currentDataSize = 0;
                        createLogFile(logFileName, false);
                        filesList.Add(current);
                    }
                    // Sorted oldest first, since GetFiles returns no set order. Drops names from
                    // the front until at most 25 remain. A failed delete is ignored, but the
                    // entry still leaves the list.
                    filesList.Sort();
                    while (filesList.Count > c_maxFileCount)
                    {
                        // The name is rebuilt from the parsed time, so it matches the file on disk
                        // only when that file follows the exact time_DipCmd.log pattern.
                        logFileName = getLogFileString(logFileLocation, filesList[0]);
                        filesList.RemoveAt(0);
                        try
                        {
                            File.Delete(logFileName);
                        }
                        catch
                        {
                        }
                    }
                }
                try
                {
                    // The console gets the line first. Any failure here or in the file write, such
                    // as a null writer, is swallowed, and the size is not advanced.
                    Console.WriteLine("#####" + package + "#####");
                    m_logWriter.WriteLine(package);
                    // Flushing after every line keeps the file current for readers, at the cost of
                    // one write per call.
                    m_logWriter.Flush();
                    s_currentDataSize += currentPackageSize;
                }
                catch (Exception)
                {
                }
            }
        }
    }

  [Cmdlet(VerbsCommon.Get, "DivarIpInstallStatus")]
  public class GetInstallStatus : Cmdlet
  {
    [Parameter(Mandatory = false, ValueFromPipeline = true)]
    public bool ContinueAfterReboot
    {
        get;
        set;
    }

        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public string RemoteHost
        {
            get;
            set;
        }
    /// <summary>
    /// Writes two objects in order: the reboot flag (false when unset) and the remote host (an
    /// empty string when unset).
    /// </summary>
    protected sealed override void ProcessRecord()
    {
      Logger.log(Logger.LogType.Debug, "Requesting DivarIpInstallStatus ");
      Configuration configurationSettings = new Configuration();
      WriteObject(configurationSettings.ContinueAfterReboot);
            WriteObject(configurationSettings.RemoteHost);
        }
  }

    [Cmdlet(VerbsLifecycle.Install, "DivarIpPackages")]
    public class InstallPackages : Cmdlet
    {
        #region Parameters
        /// <summary>
        /// Compared as exact, case-sensitive text with each package Name; when null, every package
        /// reported by Get-DivarIpPackageInfo is considered.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false, ValueFromPipeline = true,
                HelpMessage = "If not set, install all necessary packages; if set, install only the package, which is specified.")]
        public string Package
        {
            get;
            set;
        }
        #endregion

        protected sealed override void ProcessRecord()
        {
            // Resolves to CommonApplicationData/Ixdalin/DivarIP/config/PackageList.json; the same
            // base name serves as the Find-Package source for available versions.
            var packageListPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        Constants.SettingsDirectory,
                        Constants.SourceValue + ".json");

            // A false result stops the cmdlet before the configuration or any package is touched.
            var processNotAllowed = !TestPackageList.CheckSignature(packageListPath);

            if (processNotAllowed)
            {
                Logger.log(Logger.LogType.Error, "Cannot verify signature of json file for installation ");
                throw new RuntimeException("Cannot verify signature of json file for installation ");
            }
            else
                Logger.log(Logger.LogType.Debug, "Signature of json file okay.");

            WriteVerbose("Calling config.");
            // Creating Configuration also creates the config folder and an empty settings file
            // when they are missing. The stored mode and version are passed to every
            // Install-Package call.
            Configuration configurationSettings = new Configuration();   // Processes configuration
            WriteVerbose("Creating package info.");
            GetPackageInfo info = new GetPackageInfo();
            WriteVerbose("Invoking package info.");
            // Get-DivarIpPackageInfo runs with no Mode, so it uses the stored mode and throws when
            // none is set. It yields one entry per package found in the source, each with
            // AvailableVersion set.
            IEnumerable<GetPackageInfo.VersionInfo> versionInfos = info.Invoke<GetPackageInfo.VersionInfo>();


            using PowerShell ps = PowerShell.Create();
            Logger.log(Logger.LogType.Debug, "Entering Install-DivarIpPackages for package: " + Package);
            foreach (GetPackageInfo.VersionInfo vInfo in versionInfos)
            {
                WriteVerbose("Found Package: " + vInfo.Name);
                // check if current package fits to desired one
                if (Package != null && vInfo.Name != Package)
                {
                    Logger.log(Logger.LogType.Debug, "Found Package: " + vInfo.Name + " but it is not the desired one: " + Package);
                    continue;
                }
                else
                {
                    Logger.log(Logger.LogType.Debug, "Found Package: " + vInfo.Name + " this is the desired one, continue with installation");
                }

                // Installs when the package is absent or older. For example, installed 1.2 with
                // 1.3 available installs, while 1.3 against 1.3, or 1.4 against 1.3, is skipped.
                if (vInfo.InstalledVersion == null || vInfo.InstalledVersion < vInfo.AvailableVersion)
                {
                    WriteVerbose("Installing Package: " + vInfo.Name);
                    Logger.log(Logger.LogType.Debug, "Installing Package: " + vInfo.Name);
                    // A single PowerShell instance is reused, so its command list is cleared
                    // before each package; otherwise earlier installs would run again.
                    ps.Commands.Clear();
                    var command = new Command("Install-Package");

                    command.Parameters.Add(Constants.ProviderNameOption, Constants.ProviderNameValue);
                    command.Parameters.Add(Constants.SystemModeOption, configurationSettings.SystemMode);
                    command.Parameters.Add(Constants.SystemModeVersionOption, configurationSettings.SystemModeVersion);
                    // Force is added as a switch with no value.
                    command.Parameters.Add("Force");
                    command.Parameters.Add(Constants.NameOption, vInfo.Name);
                    WriteVerbose("Calling cmdlet: " + command.ToString());
                    Logger.log(Logger.LogType.Debug, "Calling cmdlet: " + command.ToString() + " for package " + vInfo.Name);
                    ps.Commands.AddCommand(command);
                    Collection<PSObject> psOutput = ps.Invoke();

                    // The first failing package throws, so later packages in the list are not
                    // attempted.
                    if (ps.HadErrors)
                    {
                        Logger.log(Logger.LogType.Error, "Calling cmdlet returned an error: " + ps.Streams.Error[0].ToString());
                        WriteObject(ps.Streams.Error.ToList());
                        throw new RuntimeException(ps.Streams.Error[0].ToString());
                    }
                    Logger.log(Logger.LogType.Info, "Calling cmdlet returned successfully: " + psOutput.Count.ToString());

                    WriteObject(psOutput);
                }
                else
                {
                    WriteVerbose("Installing Package not necessary, since this or newer version is already installed: " + vInfo.Name);
                    Logger.log(Logger.LogType.Info, "Installing Package not necessary, since this or newer version is already installed: " + vInfo.Name);
                }
            }
            Logger.log(Logger.LogType.Debug, "Leaving Install-DivarIpPackages for package: " + Package);
        }
    }

  [Cmdlet(VerbsCommon.Set, "DivarIpInstallStatus")]
  public class SetInstallStatus : Cmdlet
  {
    [Parameter(Mandatory = true, ValueFromPipeline = true)]
    public bool ContinueAfterReboot
    { 
        get;
        set;
    }
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public string RemoteHost
        {
            get;
            set;
        }

        /// <summary>
        /// Each property setter saves the whole file, so this writes it twice. An unset RemoteHost
        /// is null, which SetElementValue treats as removing the RemoteHost element.
        /// </summary>
        protected sealed override void ProcessRecord()
    {     
      Logger.log(Logger.LogType.Debug, "Setting reboot flag to " + ContinueAfterReboot.ToString());

      Configuration configurationSettings = new Configuration();
      configurationSettings.ContinueAfterReboot = ContinueAfterReboot;
            configurationSettings.RemoteHost = RemoteHost;
    }
  }

    /// <summary>
    /// Holds the XML settings in CommonApplicationData/Ixdalin/DivarIP/config/cmdlet.config. The
    /// file is created with an empty configuration root when missing. The document is loaded once
    /// per instance and cached, and each setter saves the whole file. Missing values read as an
    /// empty string, version 0.0 or false.
    /// </summary>
    class Configuration
    {
        private string _configurationFileLocation;
        private XDocument _config;
        /// <summary>
        /// Written when the file is missing, and parsed as a fallback when no document or no
        /// configuration root is available.
        /// </summary>
        private const string _emptyConfig = "<configuration>\n</configuration>";


        public Configuration()
        {
            _configurationFileLocation = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        Constants.SettingsDirectory,
                        Constants.SettingsFileName);

            var directory = Path.GetDirectoryName(_configurationFileLocation);
            // Creates the config folder on first use, so opening the file later fails only if it
            // is removed in between.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (!File.Exists(_configurationFileLocation))
            {
                File.WriteAllText(_configurationFileLocation, _emptyConfig);
            }
        }

        public void SetSystemMode(string systemMode, Version version, bool force)
        {
            // Without force, a different stored mode blocks the change unless no mode is stored,
            // and a lower version is refused. For example, with A 2.0 stored, A 2.0 or A 3.0
            // succeed, while A 1.5 and B 2.0 throw.
            if (!force && !string.IsNullOrEmpty(SystemMode) && SystemMode != systemMode)
            {
                throw new ArgumentException("Can't change mode from " + SystemMode + " to " + systemMode + ".");
            }
            if (!force && version < SystemModeVersion)
            {
                throw new ArgumentException("Can't downgrade version from " + SystemModeVersion + " to " + version + ".");
            }

            var newconfig = Config;
            if (newconfig == null)
            {
                newconfig = XDocument.Parse(_emptyConfig);
            }
            
            // Element lookup here is case-sensitive, while Config accepts a root in any case. A
            // root named Configuration is cached but not found here, so a fresh document replaces
            // it on save.
            var configurations = newconfig.Elements("configuration");
            var configuration = configurations.FirstOrDefault();
            if (configuration == null)
            {
                newconfig = XDocument.Parse(_emptyConfig);
                configurations = newconfig.Elements("configuration");
                configuration = configurations.First();
            }

            // SetElementValue adds the element when it is absent and replaces its text otherwise;
            // Version.ToString keeps only the given components, so 1.2 stays 1.2.
            configuration.SetElementValue("mode", systemMode);
            configuration.SetElementValue("version", version.ToString());
            
            // Assigning Config updates the cache and rewrites the file.
            Config = newconfig;
        }

        public string SystemMode
        {
            get
            {
                var config = Config;
                if (config == null)
                {
                    return string.Empty;
                }
                // Returns the text of the first mode element, or an empty string when any level is
                // missing.
                var configurations = config.Elements("configuration");
                var configuration = configurations.FirstOrDefault();
                if (configuration == null)
                {
                    return string.Empty;
                }

                var modes = configuration.Elements("mode");
                var mode = modes.FirstOrDefault();
                if (mode == null)
                {
                    return string.Empty;
                }

                return mode.Value;
            }
        }

        public Version SystemModeVersion
        {
            get
            {
                var config = Config;
                if (config != null)
                {
                    var configurations = config.Elements("configuration");
                    var configuration = configurations.FirstOrDefault();
                    if (configuration != null)
                    {
                        var versions = configuration.Elements("version");
                        var version = versions.FirstOrDefault();
                        if (version != null)
                        {
                            // new Version throws on text that is not a version, such as 1.x; a
                            // missing element yields 0.0.
                            return new Version(version.Value);
                        }
                    }
                }
                return new Version();
            }
        }

        public bool ContinueAfterReboot
        {
            get
            {
                var config = Config;
                if (config == null)
                {
                    return false;
                }

                var configurations = config.Elements("configuration");
                var configuration = configurations.FirstOrDefault();
                if (configuration == null)
                {
                    return false;
                }

                var continueFlags = configuration.Elements("continueFlag");
                var continueFlag = continueFlags.FirstOrDefault();
                if (continueFlag == null)
                {
                    return false;
                }

                // Only the exact text true counts, so True or 1 read as false.
                return (continueFlag.Value == "true");
            }
            set
            {
                var newconfig = Config;
                if (newconfig == null)
                {
                    newconfig = XDocument.Parse(_emptyConfig);
                }

                var configurations = newconfig.Elements("configuration");
                var configuration = configurations.FirstOrDefault();
                if (configuration == null)
                {
                    newconfig = XDocument.Parse(_emptyConfig);
                    configurations = newconfig.Elements("configuration");
                    configuration = configurations.First();
                }

                // Stored as lowercase true or false so that the getter's exact comparison matches.
                configuration.SetElementValue("continueFlag", value ? "true" : "false");

                Config = newconfig;
            }
        }

        public string RemoteHost
        {
            get
            {
                var config = Config;
                if (config == null)
                {
                    return string.Empty;
                }

                var configurations = config.Elements("configuration");
                var configuration = configurations.FirstOrDefault();
                if (configuration == null)
                {
                    return string.Empty;
                }

                var remoteHosts = configuration.Elements("RemoteHost");
                var remoteHost = remoteHosts.FirstOrDefault();
                if (remoteHost == null)
                {
                    return string.Empty;
                }

                return remoteHost.Value;
            }
            set
            {
                var newconfig = Config;
                if (newconfig == null)
                {
                    newconfig = XDocument.Parse(_emptyConfig);
                }

                var configurations = newconfig.Elements("configuration");
                var configuration = configurations.FirstOrDefault();
                if (configuration == null)
                {
                    newconfig = XDocument.Parse(_emptyConfig);
                    configurations = newconfig.Elements("configuration");
                    configuration = configurations.First();
                }

                // A null value removes the RemoteHost element, after which the getter returns an
                // empty string.
                configuration.SetElementValue("RemoteHost", value);

                Config = newconfig;
            }
        }


        /// <summary>
        /// Loads lazily and caches only a document whose root is named configuration in any case. A
        /// missing file yields null; a read or parse failure is thrown, so no setter overwrites
        /// settings it could not read. FileShare.ReadWrite lets the file be read while another
        /// handle has it open for writing.
        /// </summary>
        private XDocument Config
        {
            get
            {
                // Only a successful load with a matching root is cached. Otherwise _config stays
                // null and every access reads the file again.
                if (_config == null)
                {
                    XDocument newConfig = null;
                    try
                    {
                        using (var stream = new FileStream(_configurationFileLocation, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true };
                            // A DTD makes the reader throw, and whitespace-only nodes are dropped
                            // so that saved indentation does not become content.
                            newConfig = XDocument.Load(XmlReader.Create(stream, settings));
                        }

                        if (newConfig.Root != null && newConfig.Root.Name != null && string.Equals(newConfig.Root.Name.LocalName, "configuration", StringComparison.OrdinalIgnoreCase))
                        {
                            _config = newConfig;
                            return _config;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                    }
                }
                return _config;
            }
            set
            {
                // Null is ignored, leaving both the cache and the file unchanged.
                if (value == null)
                {
                    return;
                }
                _config = value;
                StringBuilder sb = new StringBuilder();
                var settings = new XmlWriterSettings
                {
                    OmitXmlDeclaration = false,
                    Indent = true,
                    NewLineOnAttributes = true,
                    NamespaceHandling = NamespaceHandling.OmitDuplicates
                };

                using (XmlWriter writer = XmlWriter.Create(sb, settings))
                {
                    _config.Save(writer);
                    // The file receives the document's ToString text, which replaces the whole
                    // file. The cache is updated first, so it holds the new settings even if this
                    // write throws.
                    File.WriteAllText(_configurationFileLocation, _config.ToString());
                }
            }
        }
    }
    /// <summary>
    /// Parameter names and values shared by the package commands. SettingsDirectory is combined
    /// with CommonApplicationData for both the settings file and the signed package list.
    /// </summary>
    internal static class Constants
    {
        internal static string NameOption = "Name";
        internal static string SourceOption = "Source";
        internal static string ProviderNameOption = "ProviderName";
        internal static string SystemModeOption = "SystemMode";
        internal static string SystemModeVersionOption = "SystemModeVersion";
        /// <summary>
        /// Passed as a switch with no value to Find-Package in Get-DivarIpSystemModes.
        /// </summary>
        internal static string ListSystemModes = "ListSystemModes";

        internal static string ProviderNameValue = "DivarIP";
        internal static string SourceValue = "PackageList";

        internal static string SettingsDirectory = @"Ixdalin/DivarIP/config";
        internal static string SettingsFileName = @"cmdlet.config";
    }
}
