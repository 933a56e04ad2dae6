using System.Configuration.Install;


using System.ServiceProcess;

namespace PELMEVEL.Cardio.DCPServer {
	/// <summary>
	/// Empty class with no members.
	/// </summary>
	class General {
	}
}
