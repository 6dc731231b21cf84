// Stand-in for the Windows service control manager, which this machine lacks: ServiceBase.Run does
// the manager's part for the services it is given, in this process.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        /// <summary>No manager hands out a status handle here.</summary>
        public IntPtr ServiceHandle => IntPtr.Zero;

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnContinue()
        {
        }

        /// <summary>
        /// Starts each service, keeps the process up until Ctrl+C or SIGTERM, then stops them.
        /// </summary>
        public static void Run(ServiceBase[] services)
        {
            using var stopRequested = new ManualResetEventSlim();
            Action<PosixSignalContext> stop = context =>
            {
                context.Cancel = true;
                stopRequested.Set();
            };
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            foreach (ServiceBase service in services)
            {
                service.OnStart(Array.Empty<string>());
            }
            stopRequested.Wait();
            foreach (ServiceBase service in services)
            {
                service.OnStop();
            }
        }
    }

    public enum ServiceAccount
    {
        LocalService,
        NetworkService,
        LocalSystem,
        User
    }

    public enum ServiceStartMode
    {
        Boot,
        System,
        Automatic,
        Manual,
        Disabled
    }

    /// <summary>Holds what an installer sets; nothing here installs a service.</summary>
    public class ServiceProcessInstaller : Configuration.Install.Installer
    {
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>Holds what an installer sets; nothing here installs a service.</summary>
    public class ServiceInstaller : Configuration.Install.Installer
    {
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string ServiceName { get; set; }
        public ServiceStartMode StartType { get; set; }
    }
}

namespace System.Configuration.Install
{
    public delegate void InstallEventHandler(object sender, InstallEventArgs e);

    public class InstallEventArgs : EventArgs
    {
    }

    /// <summary>Holds its child installers and handlers; nothing here runs them.</summary>
    public class Installer : Component
    {
        public System.Collections.Generic.List<Installer> Installers { get; } = new System.Collections.Generic.List<Installer>();

        public event InstallEventHandler AfterInstall;
    }
}
