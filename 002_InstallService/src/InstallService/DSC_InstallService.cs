/*
 * Runs a Windows service whose worker thread connects as a client to the named pipe DSW_Pipe and
 * takes one command per connection. A "reboot" command starts a forced restart of the local
 * machine, and "install <package>" runs the package-install cmdlet in a PowerShell session. The
 * result of an install goes back over the same pipe. OnStart reports its state to the Service
 * Control Manager and starts the worker, and OnStop clears a volatile flag that the worker checks
 * between connection attempts. An unhandled worker error is logged, written as a crash dump, and
 * ends the process with FailFast.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using DivarIpUtil;

namespace InstallService
{
	/// <summary>
	/// Values mirror the Win32 service state constants passed to SetServiceStatus.
	/// </summary>
	public enum ServiceState
	{
		SERVICE_STOPPED = 1,
		SERVICE_START_PENDING = 2,
		SERVICE_STOP_PENDING = 3,
		SERVICE_RUNNING = 4,
		SERVICE_CONTINUE_PENDING = 5,
		SERVICE_PAUSE_PENDING = 6,
		SERVICE_PAUSED = 7
	}

	/// <summary>
	/// Field order matches the native service status structure, so it can be passed by reference to
	/// SetServiceStatus.
	/// </summary>
	public struct ServiceStatus
	{
		public int dwServiceType;

		public ServiceState dwCurrentState;

		public int dwControlsAccepted;

		public int dwWin32ExitCode;

		public int dwServiceSpecificExitCode;

		public int dwCheckPoint;

		public int dwWaitHint;
	}

	public class DSC_InstallService : ServiceBase
	{
		/// <summary>
		/// Created once in the constructor and reused for every install request, all on the worker
		/// thread; if the runspace or module fails to load, the service cannot be constructed.
		/// </summary>
		private readonly PowerShell m_powershellWrite;

		protected Thread m_worker;

		/// <summary>
		/// Volatile so the worker sees the false written by OnStop without a lock.
		/// </summary>
		protected volatile bool m_workerContinue = true;

		private IContainer components = null;

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

		public DSC_InstallService()
		{
			InitializeComponent();
			m_powershellWrite = GetPowerShellSession();
		}

		[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
		protected override void OnStart(string[] args)
		{
			ServiceStatus serviceStatus = default(ServiceStatus);
			serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
			// The wait hint is in milliseconds, telling the Service Control Manager how long the
			// pending state may last; every other field stays zero.
			serviceStatus.dwWaitHint = 100000;
			SetServiceStatus(base.ServiceHandle, ref serviceStatus);
			Logger.log(Logger.LogType.Debug, "In OnStart.");
			// The pipe loop runs on its own thread so OnStart returns promptly.
			m_worker = new Thread(CheckForTaskFromIIS);
			// A worker blocked on the pipe must not keep the process alive once the service stopped.
			m_worker.IsBackground = true;
			m_worker.Start();
			serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
			SetServiceStatus(base.ServiceHandle, ref serviceStatus);
		}

		private void CheckForTaskFromIIS()
		{
			try
			{
				ASCIIEncoding encoding = new ASCIIEncoding();
				while (m_workerContinue)
				{
					// Only a pipe server running under the service's own account is accepted.
					NamedPipeClientStream namedPipeClientStream = new NamedPipeClientStream(".", "DSW_Pipe", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
					// Retries until a server accepts or the service is stopping; each attempt
					// waits up to 5 s, then sleeps 1 s after a failure.
					while (m_workerContinue)
					{
						try
						{
							namedPipeClientStream.Connect(5000);
							Logger.log(Logger.LogType.Debug, "Connected with server");
							break;
						}
						catch (Exception ex)
						{
							Logger.log(Logger.LogType.Debug, "Exception: " + ex.Message);
							Thread.Sleep(1000);
						}
					}
					// The retry loop ended because of a stop request, not a connection.
					if (!m_workerContinue)
					{
						namedPipeClientStream.Close();
						return;
					}
					byte[] buffer = new byte[1024];
					// The whole command must arrive in a single read of at most 1024 bytes; a
					// server that closes without writing gives count 0 and an empty message, which
					// is treated as an invalid command.
					int count = namedPipeClientStream.Read(buffer, 0, buffer.Length);
					string message = encoding.GetString(buffer);
					// Only the bytes actually read are kept, e.g. "install pkgA" gives count 12
					// and Substring(0, 12) drops the unused rest of the buffer.
					message = message.Substring(0, count);
					Logger.log(Logger.LogType.Debug, "Got data: " + message);
					// The command word ends at the first space: "install pkgA" gives "install",
					// while "reboot" has no space and the whole message is taken.
					int spaceIndex = message.IndexOf(" ");
					string commandName;
					if (spaceIndex < 0)
					{
						commandName = message;
					}
					else
					{
						commandName = message.Substring(0, spaceIndex);
					}
					if (commandName == "reboot")
					{
						ProcessStartInfo processStartInfo = new ProcessStartInfo();
						processStartInfo.FileName = "C:\\Windows\\System32\\shutdown.exe";
						// -r restarts, -f forces applications closed, -t 10 waits ten seconds and
						// -m names the local machine; WaitForExit returns once shutdown.exe has
						// scheduled the restart.
						processStartInfo.Arguments = "-r -f -t 10 -m \\\\127.0.0.1";
						processStartInfo.UseShellExecute = false;
						processStartInfo.RedirectStandardInput = true;
						processStartInfo.RedirectStandardOutput = true;
						processStartInfo.RedirectStandardError = true;
						processStartInfo.CreateNoWindow = true;
						Process process = Process.Start(processStartInfo);
						process.WaitForExit();
						Logger.log(Logger.LogType.Info, "Shutdown exited with code " + process.ExitCode);
					}
					else if (commandName == "install")
					{
						// With no space, spaceIndex is -1 and Substring(0) yields the whole
						// message, so "install" alone passes "install" as the package.
						string package = message.Substring(spaceIndex + 1);
						Command command = new Command("Install-DivarIpPackages");
						command.Parameters.Add("Package", package);
						// Without clearing, the previous request's command would be run again
						// alongside the new one.
						m_powershellWrite.Commands.Clear();
						m_powershellWrite.Commands.AddCommand(command);
						Logger.log(Logger.LogType.Info, "Install package: " + package);
						m_powershellWrite.Invoke();
						Logger.log(Logger.LogType.Info, "Install package returned for " + package);
						string reply;
						// On failure the reply is every error record joined by newlines, otherwise
						// the literal "ok".
						if (m_powershellWrite.HadErrors)
						{
							reply = string.Join(Environment.NewLine, m_powershellWrite.Streams.Error);
							Logger.log(Logger.LogType.Error, "Install package " + message + " failed with error " + reply);
						}
						else
						{
							Logger.log(Logger.LogType.Info, "Install package returned successfully for " + message);
							reply = "ok";
						}
						// Only install requests get a reply; reboot and unknown commands close the
						// connection without writing.
						byte[] bytes = encoding.GetBytes(reply);
						namedPipeClientStream.Write(bytes, 0, bytes.Length);
						Logger.log(Logger.LogType.Debug, "Client send: " + reply);
					}
					else
					{
						Logger.log(Logger.LogType.Error, "Recv invalid command");
					}
					// Each connection carries exactly one command; a fresh client stream is
					// created on the next pass.
					namedPipeClientStream.Close();
				}
			}
			catch (Exception ex)
			{
				Logger.log(Logger.LogType.Error, ex.Message);
				// Called inside the catch block so the dump includes this exception; the file name
				// holds a UTC timestamp and sits under CommonApplicationData\CrashDumps.
				MiniDumper.Write(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CrashDumps\\Install_Service_" + DateTime.UtcNow.ToString("yyyy-MM-dd_HH.mm.ss") + ".dmp");
				// FailFast ends the process at once, so OnStop and Dispose do not run.
				Environment.FailFast("Fatal error", ex);
			}
		}

		protected override void OnStop()
		{
			// Only sets the flag and does not wait for the worker; since it is a background
			// thread, it does not hold the process open.
			StopWorker();
			ServiceStatus serviceStatus = default(ServiceStatus);
			serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
			serviceStatus.dwWaitHint = 100000;
			SetServiceStatus(base.ServiceHandle, ref serviceStatus);
			Logger.log(Logger.LogType.Debug, "In OnStop.");
			serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
			SetServiceStatus(base.ServiceHandle, ref serviceStatus);
		}

		protected override void OnContinue()
		{
			Logger.log(Logger.LogType.Debug, "In OnContinue.");
		}

		/// <summary>
		/// Default session state plus the module folder under Program
		/// Files\WindowsPowerShell\Modules; the runspace is opened here and stays open for the life
		/// of the service.
		/// </summary>
		private PowerShell GetPowerShellSession()
		{
			InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsPowerShell", "Modules", "DivarIpCmdLet");
			initialSessionState.ImportPSModule(new string[] { path });
			Runspace runspace = RunspaceFactory.CreateRunspace(initialSessionState);
			runspace.Open();
			PowerShell powerShell = PowerShell.Create();
			powerShell.Runspace = runspace;
			return powerShell;
		}

		public void StopWorker()
		{
			m_workerContinue = false;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
		}
	}
}
