/*
 * Entry point that runs a single LantaVio instance under the service control manager through
 * ServiceBase.Run.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace LantaVio
{
	[Guid("8763B139-1C72-4070-912A-1C2FE97EC811")]
	static class Program
	{
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;

			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new LantaVio() };

			ServiceBase.Run(ServicesToRun);
		}
	}
}
