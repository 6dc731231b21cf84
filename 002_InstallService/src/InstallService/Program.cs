using System.ServiceProcess;

namespace InstallService
{
	internal static class Program
	{
		private static void Main()
		{
			ServiceBase.Run(new ServiceBase[1]
			{
				new DSC_InstallService()
			});
		}
	}
}
