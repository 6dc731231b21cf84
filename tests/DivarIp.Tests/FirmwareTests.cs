/*
 * Checks firmware expansion in a fresh temporary working folder that holds a live folder and a
 * backup folder, each with one marker file. Afterwards, each marker file's content shows which
 * folder went where. The zip is first extracted into the temp folder, and then the live folder
 * replaces the backup; a failing step stops the steps after it.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace DivarIp.Tests
{
    /// <summary>
    /// Expand-DivarIpFwFile. Its Windows paths are plain relative names here, so it runs in a
    /// working folder of the test's own.
    /// </summary>
    public class FirmwareTests : IDisposable
    {
        private const string Live = @"c:\IxdalinAppliance";
        private const string Backup = @"c:\IxdalinAppliance_old";
        private const string Temp = @"c:\temp\IxdalinAppliance";
        /// <summary>
        /// Dispose restores this value, because the working folder is shared by the whole process.
        /// </summary>
        private readonly string m_previousFolder = Environment.CurrentDirectory;

        public FirmwareTests()
        {
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory("divarip-fw").FullName;
            File.WriteAllText(Directory.CreateDirectory(Live).FullName + "/live.txt", "live");
            File.WriteAllText(Directory.CreateDirectory(Backup).FullName + "/backup.txt", "backup");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_previousFolder;
        }

        [Fact]
        public void FirmwareFileIsExtractedThenUnzippedAfterABackup()
        {
            Directory.CreateDirectory("firmware");
            File.WriteAllText("firmware/app.txt", "app");
            ZipFile.CreateFromDirectory("firmware", "fw.bin");

            string error = Suite.PwshError("Expand-DivarIpFwFile -Location " + Path.GetFullPath("fw.bin"));

            // The run fails at a step that needs drive c, which pwsh lacks here. By then the zip
            // is in place and the live folder's file has moved into the backup.
            Assert.Contains("A drive with the name 'c' does not exist.", error);
            Assert.True(File.Exists(Temp + "/IxdalinAppliance.zip"));
            Assert.Equal("live", File.ReadAllText(Backup + "/live.txt"));
            Assert.False(Directory.Exists(Live));
        }

        [Fact]
        public void MissingLocationTouchesNoFolder()
        {
            Assert.Contains("Cannot determine file at Location: nothing.bin", Suite.PwshError("Expand-DivarIpFwFile -Location nothing.bin"));

            Assert.Equal("live", File.ReadAllText(Live + "/live.txt"));
            Assert.Equal("backup", File.ReadAllText(Backup + "/backup.txt"));
        }

        [Fact]
        public void FileThatIsNoFirmwareReportsTheExtractorsCode()
        {
            File.WriteAllText("notes.txt", "no firmware");

            Assert.Contains("Error 2 happened during fw file extract", Suite.PwshError("Expand-DivarIpFwFile -Location " + Path.GetFullPath("notes.txt")));
            // Nothing is written to the temp folder when the extractor exits with code 2.
            Assert.False(File.Exists(Temp + "/IxdalinAppliance.zip"));
        }
    }
}
