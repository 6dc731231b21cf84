/*
 * Hands one DSC_InstallService instance to the service dispatcher, blocking until it stops.
 */
using System.ServiceProcess;

namespace InstallService
{
	internal static class Program
	{
		private static void Main()
		{
			ServiceBase.Run(new ServiceBase[]
			{
				new DSC_InstallService()
			});
		}
	}
}
