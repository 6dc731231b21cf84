/*
 * Registers the service as DSC_InstallService, running as LocalSystem and starting automatically.
 * RunInstaller(true) lets installation tools find it. Because the pipe client uses
 * CurrentUserOnly, this account also decides which account the pipe server must run under.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace InstallService
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components = null;

		private ServiceProcessInstaller serviceProcessInstaller1;

		private ServiceInstaller DSC_InstallService;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Attached to AfterInstall in InitializeComponent but does nothing.
		/// </summary>
		private void ServiceInstaller1_AfterInstall(object sender, InstallEventArgs e)
		{
		}

		private void ServiceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
		{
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
			serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			DSC_InstallService = new System.ServiceProcess.ServiceInstaller();
			serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			serviceProcessInstaller1.Password = null;
			serviceProcessInstaller1.Username = null;
			serviceProcessInstaller1.AfterInstall += new InstallEventHandler(ServiceProcessInstaller1_AfterInstall);
			DSC_InstallService.Description = "Ixdalin Service to install Divar IP Software Components";
			DSC_InstallService.DisplayName = "DSC_InstallService";
			DSC_InstallService.ServiceName = "DSC_InstallService";
			DSC_InstallService.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			DSC_InstallService.AfterInstall += new InstallEventHandler(ServiceInstaller1_AfterInstall);
			base.Installers.AddRange(new Installer[] { serviceProcessInstaller1, DSC_InstallService });
		}
	}
}
