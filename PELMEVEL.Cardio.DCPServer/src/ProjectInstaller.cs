using System.ComponentModel;
using System.Configuration.Install;


using System.ServiceProcess;

namespace PELMEVEL.Cardio.DCPServer {
	/// <summary>
	/// What --install and --uninstall (ManagedInstallerClass.InstallHelper) look for: installs
	/// DcpService to run as LocalSystem and start automatically.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer {
		public ProjectInstaller() {
			Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
			Installers.Add(new ServiceInstaller { ServiceName = DcpService.DcpServiceName, StartType = ServiceStartMode.Automatic });
		}
	}
}
