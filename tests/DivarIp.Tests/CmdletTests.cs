/*
 * Runs the module's cmdlets in pwsh's way through Suite.Pwsh, which throws a script's first error,
 * and through Suite.PwshError, which returns that error's message. Reset runs before and after
 * each test, so no state carries from one test to the next. Modes and PackageInfo join each
 * listing into one ';'-separated string, so a whole listing is compared at once.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DivarIp.Tests
{
    /// <summary>The module's jobs, run in pwsh's way, and the rules they rest on.</summary>
    public class CmdletTests : IDisposable
    {
        public CmdletTests()
        {
            Suite.Reset();
        }

        public void Dispose()
        {
            Suite.Reset();
        }

        /// <summary>
        /// Fields are joined by single spaces, so an empty GuiName shows as two spaces in a row, as
        /// in 'Archiver 1.0  True'.
        /// </summary>
        private static string Modes() => string.Join(";", Suite.Pwsh("Get-DivarIpSystemModes")
            .Select(m => $"{m.Properties["Name"].Value} {m.Properties["Version"].Value} {m.Properties["GuiName"].Value} {m.Properties["Installed"].Value}"));

        /// <summary>
        /// A package that is not installed leaves its middle field empty, as in 'Viewer  1.0.0'.
        /// </summary>
        private static string PackageInfo(string arguments = "") => string.Join(";", Suite.Pwsh("Get-DivarIpPackageInfo " + arguments)
            .Select(p => $"{p.Properties["Name"].Value} {p.Properties["InstalledVersion"].Value} {p.Properties["AvailableVersion"].Value}"));

        [Fact]
        public void InstallStatusIsStoredInTheConfigFile()
        {
            Suite.Pwsh("Set-DivarIpInstallStatus -ContinueAfterReboot $true -RemoteHost localhost");

            // Get gives the flag and the host as two separate objects, and the file keeps them as
            // XML elements.
            Assert.Equal(new object[] { true, "localhost" }, Suite.Pwsh("Get-DivarIpInstallStatus").Select(o => o.BaseObject));
            string config = File.ReadAllText(Path.Combine(Suite.ConfigFolder, "cmdlet.config"));
            Assert.Contains("<continueFlag>true</continueFlag>", config);
            Assert.Contains("<RemoteHost>localhost</RemoteHost>", config);
        }

        [Fact]
        public void InstallStatusLeavesAConfigFileItCannotReadAlone()
        {
            string config = Path.Combine(Directory.CreateDirectory(Suite.ConfigFolder).FullName, "cmdlet.config");
            // The XML lacks its closing tag. The cmdlet reports the parse error and leaves the
            // file as it was, rather than writing a fresh one.
            const string unfinished = "<configuration>\n  <mode>Recorder</mode>\n  <version>1.2</version>\n";
            File.WriteAllText(config, unfinished);

            Assert.Contains("Unexpected end of file", Suite.PwshError("Set-DivarIpInstallStatus -ContinueAfterReboot $true -RemoteHost localhost"));
            Assert.Equal(unfinished, File.ReadAllText(config));
        }

        [Fact]
        public void InstallStatusWithoutRemoteHostDropsTheStoredHost()
        {
            Suite.Pwsh("Set-DivarIpInstallStatus -ContinueAfterReboot $true -RemoteHost localhost");
            Suite.Pwsh("Set-DivarIpInstallStatus -ContinueAfterReboot $false");

            // The call without -RemoteHost stored an empty host rather than keeping localhost.
            Assert.Equal(new object[] { false, "" }, Suite.Pwsh("Get-DivarIpInstallStatus").Select(o => o.BaseObject));
        }

        [Fact]
        public void SystemModesAreListedWithTheStoredOneInstalled()
        {
            Suite.RegisterList();
            Suite.Pwsh("Set-DivarIpSystemMode -Name Recorder -Version 1.0");

            // Every mode in the list appears in list order with its summary. Only the stored
            // Recorder 1.0 is True, not Recorder 1.2 with the same name.
            Assert.Equal("Recorder 1.0 Recording only True;Recorder 1.2 Recording only False;Transcoder 1.0 Transcoding False", Modes());
        }

        [Fact]
        public void StoredModeMissingFromTheListIsStillListed()
        {
            // Archiver exists only in this first list. Pointing the source back at the plain list
            // leaves Archiver stored but unlisted.
            Suite.Pwsh("Register-PackageSource -Name PackageList -ProviderName DivarIP -Location '" +
                Suite.WriteList(Suite.PackageList.Replace("Transcoder", "Archiver")) + "'");
            Suite.Pwsh("Set-DivarIpSystemMode -Name Archiver");
            Suite.Pwsh("Set-PackageSource -Name PackageList -ProviderName DivarIP -NewLocation '" + Suite.WriteList() + "'");

            // Such a mode comes after the list's modes, with an empty GuiName because no list
            // entry supplies its summary.
            Assert.EndsWith(";Archiver 1.0  True", Modes());
        }

        [Fact]
        public void SetSystemModeTakesTheLatestVersion()
        {
            Suite.RegisterList();

            // Without -Version, the higher of 1.0 and 1.2 is stored.
            Suite.Pwsh("Set-DivarIpSystemMode -Name Recorder");

            Assert.Contains("Recorder 1.2 Recording only True", Modes());
        }

        [Fact]
        public void SetSystemModeRefusesChangesWithoutForce()
        {
            Suite.RegisterList();
            Suite.Pwsh("Set-DivarIpSystemMode -Name Recorder");

            // With Recorder 1.2 stored, each of these calls fails and the stored mode stays
            // unchanged; -Force below lifts the name rule.
            Assert.Contains("Can't change mode from Recorder to Transcoder.", Suite.PwshError("Set-DivarIpSystemMode -Name Transcoder"));
            Assert.Contains("Can't downgrade version from 1.2 to 1.0.", Suite.PwshError("Set-DivarIpSystemMode -Name Recorder -Version 1.0"));
            Assert.Contains("Unknown system mode: Recorder 1.1", Suite.PwshError("Set-DivarIpSystemMode -Name Recorder -Version 1.1"));
            Assert.Contains("Unknown system mode: Bogus", Suite.PwshError("Set-DivarIpSystemMode -Name Bogus"));
            Assert.Contains("Invalid version format.", Suite.PwshError("Set-DivarIpSystemMode -Name Recorder -Version one"));
            Assert.Contains("Recorder 1.2 Recording only True", Modes());

            Suite.Pwsh("Set-DivarIpSystemMode -Name Transcoder -Force");
            Assert.Contains("Transcoder 1.0 Transcoding True", Modes());
        }

        [Fact]
        public void PackageInfoShowsInstalledAndAvailableVersions()
        {
            Suite.RegisterList();
            Suite.Pwsh("Set-DivarIpSystemMode -Name Recorder");
            Suite.Pwsh("Install-Package -ProviderName DivarIP -SystemMode Recorder -SystemModeVersion 1.2 -Force -Name RecorderCore");

            // Without arguments, the stored Recorder 1.2 supplies the available versions; Viewer
            // is listed though it is not installed.
            Assert.Equal("RecorderCore 2.2.0 2.2.0;Viewer  1.0.0", PackageInfo());
            // Recorder 1.0 lists RecorderCore 2.1.0 and no Viewer, so Viewer drops out while the
            // installed 2.2.0 stays.
            Assert.Equal("RecorderCore 2.2.0 2.1.0", PackageInfo("-Mode Recorder -ModeVersion 1.0"));
        }

        [Fact]
        public void PackageInfoNeedsAMode()
        {
            // After Reset no mode is stored, and -Mode also needs -ModeVersion.
            Assert.Contains("No mode installed.", Suite.PwshError("Get-DivarIpPackageInfo"));
            Assert.Contains("Mode specified without corresponding ModeVersion.", Suite.PwshError("Get-DivarIpPackageInfo -Mode Recorder"));
        }

        [Fact]
        public void PackageListMadeHereDoesNotVerify()
        {
            // Lists made here have an empty signature and test false. A 1024-character signature
            // also gives false, but a list with no signature key at all is an error.
            Assert.Equal(false, Suite.Pwsh($"Test-DivarIpPackageList -JsonFile '{Suite.WriteList()}'").Single().BaseObject);
            string forged = Suite.WriteList(Suite.PackageList.Replace("\"signature\": \"\"", "\"signature\": \"" + new string('a', 1024) + "\""));
            Assert.Equal(false, Suite.Pwsh($"Test-DivarIpPackageList -JsonFile '{forged}'").Single().BaseObject);
            string unsigned = Suite.WriteList("{\n  \"modes\": []\n}\n");
            Assert.Contains("There is no signature tag", Suite.PwshError($"Test-DivarIpPackageList -JsonFile '{unsigned}'"));
        }

        [Fact]
        public void UpdatePackageListRefusesAListThatDoesNotVerify()
        {
            string registered = Suite.RegisterList();
            string other = Suite.WriteList();

            // The source keeps its earlier location.
            Assert.Contains("do not match its signature", Suite.PwshError($"Update-DivarIpPackageList -Location '{other}'"));
            Assert.Equal(registered, Suite.Pwsh("Get-PackageSource -Name PackageList -ProviderName DivarIP").Single().Properties["Location"].Value);
        }

        [Fact]
        public void InstallPackagesRefusesAListThatDoesNotVerify()
        {
            Suite.RegisterList();
            Suite.Pwsh("Set-DivarIpSystemMode -Name Recorder");
            // The install reads the PackageList.json in the config folder. Its empty signature
            // stops the install, so both installed versions stay empty.
            File.Copy(Suite.WriteList(), Path.Combine(Suite.ConfigFolder, "PackageList.json"));

            Assert.Contains("Cannot verify signature of json file for installation", Suite.PwshError("Install-DivarIpPackages"));
            Assert.Equal("RecorderCore  2.2.0;Viewer  1.0.0", PackageInfo());
        }
    }
}
