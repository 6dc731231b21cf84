/*
 * Starts the built programs through run.sh and drives them as the running system would. Peer and
 * ForeignPeer talk to the install service over its DSW_Pipe socket, and Interrupt stops the
 * service with SIGINT. The reboothandler, setup and pwsh parts run to their end. Reset runs around
 * each test, and some tests rearrange the shared log and config folders directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DivarIp.Tests
{
    /// <summary>The built programs, started by the README's commands.</summary>
    public class ProgramTests : IDisposable
    {
        public ProgramTests()
        {
            Suite.Reset();
        }

        public void Dispose()
        {
            Suite.Reset();
        }

        /// <summary>Plays the web site's end of DSW_Pipe once, through its stand-in.</summary>
        private static string Peer(string command)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Suite.Root, RedirectStandardOutput = true };
            foreach (string arg in new[] { "pwsh", "-NoProfile", "-File", Path.Combine(Suite.Root, "stubs", "DSW_Pipe.ps1"), "-Command", command })
                info.ArgumentList.Add(arg);
            using Process peer = Process.Start(info);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string reply = peer.StandardOutput.ReadToEnd();
            peer.WaitForExit();
            return reply;
        }

        /// <summary>Serves DSW_Pipe once from another account (nobody) and sends the command.</summary>
        private static void ForeignPeer(string command)
        {
            // .NET clients look for a named pipe's Unix socket at the temp folder plus CoreFxPipe_
            // and the pipe name. This script serves the service one connection on that path,
            // unlinks the socket, writes the command and reads until the service closes.
            const string serve = "use Socket; my $path = ($ENV{TMPDIR} // '/tmp') . '/CoreFxPipe_DSW_Pipe';"
                + " socket(my $server, AF_UNIX, SOCK_STREAM, 0) or die; bind($server, pack_sockaddr_un($path)) or die;"
                + " listen($server, 1); accept(my $client, $server); close $server; unlink $path;"
                + " syswrite($client, $ARGV[0]); 1 while sysread($client, my $reply, 4096);";
            // setpriv runs perl as nobody, so the socket has another owner and the service refuses
            // the command.
            var info = new ProcessStartInfo("setpriv");
            foreach (string arg in new[] { "--reuid=nobody", "--regid=nogroup", "--clear-groups", "perl", "-e", serve, command })
                info.ArgumentList.Add(arg);
            using Process peer = Process.Start(info);
            peer.WaitForExit();
        }

        private static void Interrupt(Process process)
        {
            // ServiceBase.Run cancels the default exit on SIGINT and calls OnStop on each service.
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
        }

        [Fact]
        public void ServiceServesCommandsUntilInterrupted()
        {
            string shutdownLog = Path.Combine(Suite.Out, "shutdown.log");
            File.Delete(shutdownLog);
            using Process service = Suite.Start("service", out StringBuilder output);
            Suite.WaitFor(output, "In OnStart.");

            // Waiting for each log line keeps the commands in order: bogus is rejected, the
            // foreign reboot is refused, and only the last reboot runs shutdown.
            Peer("bogus");
            Suite.WaitFor(output, "Recv invalid command");
            ForeignPeer("reboot");
            Suite.WaitFor(output, "not owned by the current user");
            Peer("reboot");
            Suite.WaitFor(output, "Shutdown exited with code 0");

            // A single line proves that shutdown ran once, for the genuine reboot. It ran with
            // restart, force, a 10-second delay and the local machine as target.
            Assert.Equal(@"-r -f -t 10 -m \\127.0.0.1", File.ReadAllLines(shutdownLog).Single());
            Assert.False(service.HasExited);
            Interrupt(service);
            // Exit code 0 shows that the interrupt ends the service normally rather than killing
            // it.
            Assert.True(service.WaitForExit(30000));
            Assert.Equal(0, service.ExitCode);
            Suite.WaitFor(output, "In OnStop.");
        }

        [Fact]
        public void ServiceFailsFastWithADumpWhenAnInstallIsRefused()
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Suite.ConfigFolder).FullName, "PackageList.json"), Suite.PackageList);
            // Backslashes are plain file-name characters here, so GetDirectoryName and GetFileName
            // split at the last '/' and the search pattern carries the backslashed tail.
            string dumps = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CrashDumps\\Install_Service_";
            // Counting only dumps written since one second before the start ignores dumps left by
            // earlier runs, and Single requires exactly one.
            DateTime started = DateTime.UtcNow.AddSeconds(-1);
            using Process service = Suite.Start("service", out StringBuilder output);

            Peer("install RecorderCore");

            Assert.True(service.WaitForExit(60000));
            // The unsigned list written above makes the requested install fail, and the service
            // exits nonzero instead of going on.
            Assert.NotEqual(0, service.ExitCode);
            Suite.WaitFor(output, "Cannot verify signature of json file for installation");
            string dump = Directory.GetFiles(Path.GetDirectoryName(dumps), Path.GetFileName(dumps) + "*.dmp")
                .Single(f => File.GetLastWriteTimeUtc(f) >= started);
            Assert.StartsWith("MiniDump process " + service.Id, File.ReadAllText(dump));
            File.Delete(dump);
        }

        [Fact]
        public void RebootHandlerMakesTheShortcutAndStartsNoSoftwareCenterWithoutALocalInstall()
        {
            string shortcut = Path.Combine(Suite.Out,
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\Divar IP Software Center.lnk");
            File.Delete(shortcut);

            (int exitCode, string output) = Suite.Run("reboothandler");

            Assert.Equal(0, exitCode);
            Assert.Contains("Starting Software Center not necessary", output);
            // The shortcut's lines give the browser path as the target, the local web address as
            // the arguments, and the icon path.
            string link = File.ReadAllText(shortcut);
            Assert.Contains("\\Microsoft\\Edge\\Application\\msedge.exe", link);
            Assert.Contains("https://localhost:44312", link);
            Assert.Contains("\\Ixdalin\\DivarIP\\misc\\dsc.ico", link);

            // The altered content shows that a later run leaves an existing shortcut as it is.
            File.WriteAllText(shortcut, "kept");
            Suite.Pwsh("Set-DivarIpInstallStatus -ContinueAfterReboot $true -RemoteHost workstation7");
            (exitCode, output) = Suite.Run("reboothandler");

            Assert.Equal(0, exitCode);
            Assert.Contains("not found with address workstation7 and continue install True", output);
            Assert.Contains("Starting Software Center not necessary", output);
            Assert.Equal("kept", File.ReadAllText(shortcut));

            // Get-DivarIpInstallStatus fails on a config file it cannot read: no pending install.
            File.WriteAllText(Path.Combine(Suite.ConfigFolder, "cmdlet.config"), "<configuration>\n  <continueFlag>true</continueFlag>\n");
            (exitCode, output) = Suite.Run("reboothandler");

            Assert.Equal(0, exitCode);
            Assert.Contains("Error on ps execute: Unexpected end of file", output);
            Assert.Contains("Starting Software Center not necessary", output);
        }

        [Fact]
        public void SetupRegistersTheInitialPackageSource()
        {
            (int exitCode, string output) = Suite.Run("setup");

            // Here the run ends at the Windows registry's RunOnce key, after the registration.
            Assert.Contains("SetAutostartOnce", output);
            // Single also shows that setup registered just one source with this provider, since
            // Reset removed the earlier ones.
            var source = Suite.Pwsh("Get-PackageSource -ProviderName DivarIP").Single();
            Assert.Equal("DIPTest", source.Properties["Name"].Value);
            Assert.Equal("C:\\Temp\\DIPTest.json", source.Properties["Location"].Value);
        }

        [Theory]
        [InlineData("pwsh")]
        [InlineData("reboothandler")]
        [InlineData("service")]
        public void LoggingCarriesOnWhenTheLogFolderCannotBeMade(string part)
        {
            // A file where the log folder belongs makes creating that folder fail while its parent
            // exists.
            if (Directory.Exists(Suite.LogFolder))
                Directory.Delete(Suite.LogFolder, true);
            Directory.CreateDirectory(Suite.DivarIpData);
            File.WriteAllText(Suite.LogFolder, "a file where the log folder belongs");
            try
            {
                using Process process = Suite.Start(part, out StringBuilder output, part == "pwsh" ? new[] { "Get-DivarIpInstallStatus" } : new string[0]);
                if (part == "service")
                {
                    Suite.WaitFor(output, "In OnStart.");
                    Interrupt(process);
                }
                Assert.True(process.WaitForExit(60000), part + " did not end");
                // After the timed wait succeeds, the plain WaitForExit also waits until the
                // redirected output is read to its end, so the output check sees every line.
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Cannot write to log directory", output.ToString());
            }
            finally
            {
                // The file is removed even on failure, so later tests can create the log folder.
                File.Delete(Suite.LogFolder);
            }
        }

        [Theory]
        [InlineData("pwsh", "_DipCmd.log", "_RebootHandler.log")]
        [InlineData("reboothandler", "_RebootHandler.log", "_DSC_InstallService.log")]
        [InlineData("service", "_DSC_InstallService.log", "_DipCmd.log")]
        public void LogRotationKeepsTheNewest25Files(string part, string pattern, string otherPattern)
        {
            if (Directory.Exists(Suite.LogFolder))
                Directory.Delete(Suite.LogFolder, true);
            Directory.CreateDirectory(Suite.LogFolder);
            DateTime past = DateTime.Now.AddDays(-1);
            // Made in shuffled order, so the folder's order is no help.
            var ages = Enumerable.Range(0, 30).OrderBy(i => (i * 7) % 30).ToList();
            foreach (int age in ages)
                File.WriteAllText(Path.Combine(Suite.LogFolder, past.AddMinutes(-age).ToString("yyyy-MM-dd_HH-mm-ss") + pattern), "old");
            // The first three ages are written again under another part's pattern, which rotation
            // has to leave alone.
            foreach (int age in ages.Take(3))
                File.WriteAllText(Path.Combine(Suite.LogFolder, past.AddMinutes(-age).ToString("yyyy-MM-dd_HH-mm-ss") + otherPattern), "other");

            if (part == "service")
            {
                using Process service = Suite.Start(part, out StringBuilder output);
                Suite.WaitFor(output, "In OnStart.");
                Interrupt(service);
                service.WaitForExit();
            }
            else
            {
                Suite.Run(part, part == "pwsh" ? new[] { "Get-DivarIpInstallStatus" } : new string[0]);
            }

            // Timestamp names sort in time order. The 30 old logs plus the run's new one leave 25:
            // the first 24 are ages 0 to 23, and the last is the new log, which is newer than all
            // the others.
            var kept = Directory.GetFiles(Suite.LogFolder, "*" + pattern).Select(Path.GetFileName).OrderBy(n => n).ToList();
            var expected = Enumerable.Range(0, 24).Select(age => past.AddMinutes(-age).ToString("yyyy-MM-dd_HH-mm-ss") + pattern);
            Assert.Equal(25, kept.Count);
            Assert.Equal(expected.OrderBy(n => n), kept.Take(24));
            Assert.Equal(3, Directory.GetFiles(Suite.LogFolder, "*" + otherPattern).Length);
        }
    }
}
