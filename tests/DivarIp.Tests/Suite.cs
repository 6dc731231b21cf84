using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// The parts share the machine-wide config, log and provider folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DivarIp.Tests
{
    /// <summary>
    /// Runs the cmdlets as pwsh does (the built module imported into a runspace, PackageManagement
    /// and the stand-in provider on PSModulePath) and the built programs through run.sh.
    /// </summary>
    internal static class Suite
    {
        public static readonly string Root = Path.GetFullPath(Metadata("RepoRoot"));
        public static readonly string Out = Path.Combine(Root, "out");
        public static readonly string DivarIpData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixdalin", "DivarIP");
        public static readonly string ConfigFolder = Path.Combine(DivarIpData, "config");
        public static readonly string LogFolder = Path.Combine(DivarIpData, "log");

        /// <summary>Modes Recorder 1.0 and 1.2 and Transcoder 1.0, with an empty signature.</summary>
        public const string PackageList = @"{
  ""modes"": [
    { ""name"": ""Recorder"", ""version"": ""1.0"", ""summary"": ""Recording only"",
      ""packages"": [ { ""name"": ""RecorderCore"", ""version"": ""2.1.0"", ""summary"": ""Recording service"" } ] },
    { ""name"": ""Recorder"", ""version"": ""1.2"", ""summary"": ""Recording only"",
      ""packages"": [ { ""name"": ""RecorderCore"", ""version"": ""2.2.0"", ""summary"": ""Recording service"" },
                    { ""name"": ""Viewer"", ""version"": ""1.0.0"", ""summary"": ""Viewer"" } ] },
    { ""name"": ""Transcoder"", ""version"": ""1.0"", ""summary"": ""Transcoding"",
      ""packages"": [ { ""name"": ""TranscoderCore"", ""version"": ""3.0"", ""summary"": ""Transcoding service"" } ] }
  ],
  ""signature"": """"
}
";

        private static readonly Lazy<Runspace> s_runspace = new Lazy<Runspace>(OpenRunspace);

        private static string Metadata(string key) =>
            typeof(Suite).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        private static Runspace OpenRunspace()
        {
            Environment.SetEnvironmentVariable("PSModulePath", string.Join(":",
                Metadata("PwshModules"), Path.Combine(Root, "stubs"), Path.Combine(Out, "WindowsPowerShell", "Modules")));
            var state = InitialSessionState.CreateDefault();
            state.ImportPSModule(new[] { Path.Combine(Out, "WindowsPowerShell", "Modules", "DivarIpCmdLet") });
            Runspace runspace = RunspaceFactory.CreateRunspace(state);
            runspace.Open();
            // The host's part: load the provider once per process (see the README).
            using (PowerShell ps = PowerShell.Create(runspace))
            {
                ps.AddScript("Import-PackageProvider DivarIP").Invoke();
            }
            return runspace;
        }

        /// <summary>Runs a script in the module's runspace; its first error is thrown.</summary>
        public static Collection<PSObject> Pwsh(string script)
        {
            using PowerShell ps = PowerShell.Create(s_runspace.Value);
            return ps.AddScript("$ErrorActionPreference = 'Stop'; " + script).Invoke();
        }

        /// <summary>The message of the terminating error that the script ends in.</summary>
        public static string PwshError(string script)
        {
            return Assert.ThrowsAny<Exception>(() => Pwsh(script)).Message;
        }

        /// <summary>Forgets the stored mode, install status, package sources and installed packages; run as a test begins and ends.</summary>
        public static void Reset()
        {
            foreach (string folder in new[] { ConfigFolder, Path.Combine(DivarIpData, "provider") })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>Writes the package list to a new file and returns its path.</summary>
        public static string WriteList(string text = PackageList)
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory("divarip").FullName, "list.json");
            File.WriteAllText(file, text);
            return file;
        }

        public static string RegisterList()
        {
            string file = WriteList();
            Pwsh($"Register-PackageSource -Name PackageList -ProviderName DivarIP -Location '{file}'");
            return file;
        }

        /// <summary>Starts "./run.sh part args" with its output collected in the returned builder.</summary>
        public static Process Start(string part, out StringBuilder output, params string[] args)
        {
            var info = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Root, "run.sh"));
            info.ArgumentList.Add(part);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            var process = new Process { StartInfo = info };
            var text = new StringBuilder();
            DataReceivedEventHandler collect = (_, e) => { lock (text) text.AppendLine(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            output = text;
            return process;
        }

        /// <summary>Runs "./run.sh part args" to its end and returns its exit code and output.</summary>
        public static (int ExitCode, string Output) Run(string part, params string[] args)
        {
            using Process process = Start(part, out StringBuilder output, args);
            Assert.True(process.WaitForExit(120000), part + " did not end");
            process.WaitForExit();
            lock (output) return (process.ExitCode, output.ToString());
        }

        /// <summary>Waits until the collected output holds the text.</summary>
        public static void WaitFor(StringBuilder output, string text, int seconds = 60)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                lock (output)
                {
                    if (output.ToString().Contains(text))
                        return;
                }
                Thread.Sleep(100);
            }
            lock (output) Assert.Fail("'" + text + "' did not come; output:\n" + output);
        }
    }
}
