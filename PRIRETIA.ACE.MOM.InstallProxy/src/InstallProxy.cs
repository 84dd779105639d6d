/*
 * Sets the working directory to the executable's folder before Main runs, then runs the proxy and
 * discards any exception it throws.
 */
using System;
using System.IO;

namespace PRIRETIA.ACE.MOM.InstallProxy
{
	class InstallProxy
	{
		static InstallProxy()
		{
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
		}

		[STAThread]
		private static void Main(string[] args)
		{
			try
			{
				InstallProxy_Main IPM = new InstallProxy_Main(args);
				IPM.Run();

			}
			catch (Exception)
			{
				
			}
		}
	}
}
