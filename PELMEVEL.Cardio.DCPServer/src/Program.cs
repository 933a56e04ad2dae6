/*
 * Starts the process as an installer, a console run or a Windows service. An interactive run
 * chooses among these by its arguments, and a non-interactive run hands a DcpService to
 * ServiceBase.Run.
 */
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace PELMEVEL.Cardio.DCPServer {
	static class Program {
		static void Main(string[] args) {
			if (System.Environment.UserInteractive) {
				// The arguments are joined with no separator and lowercased. So "--Install"
				// matches, but "--install extra" becomes "--installextra" and falls through to a
				// console run, as does no argument at all.
				string parameter = string.Concat(args).ToLower();
				switch (parameter) {
					case "--install":
						ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
						break;
					case "--uninstall":
						ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
						break;
					default:
						DcpService.RunInConsole(args);
						break;
				}
			} else
				ServiceBase.Run(new ServiceBase[] { new DcpService() });

		}

	}
}
