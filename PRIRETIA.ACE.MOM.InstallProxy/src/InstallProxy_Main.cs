/*
 * Checks that the MOM install settings key exists in the machine hive and returns quietly if it
 * does not. Otherwise it blocks until a value under that key changes, then starts mom.exe without
 * waiting for it to finish. The constructor builds the watcher for the same path, so Run needs no
 * setup of its own. The existence check comes first because the watcher throws when the key cannot
 * be opened. Launch failures for a missing file or denied access are printed and rethrown as plain
 * exceptions.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace PRIRETIA.ACE.MOM.InstallProxy
{
	class InstallProxy_Main
	{

		private readonly string[] MainInputArguments;

		private RegistryNotification RegistryNotification_;

		private readonly string RegistryMOMInstall = @"SOFTWARE\PRIRETIA\ACE\Settings\MOM\Install";
		private readonly int ERROR_FILE_NOT_FOUND = 0x00000002;
		private readonly int ERROR_ACCESS_DENIED = 0x00000005;

		public InstallProxy_Main(string[] args)
		{
			MainInputArguments = args;

			RegistryNotification_ = new RegistryNotification(RegistryMOMInstall);

		}

		internal void Run()
		{
			// An absent key ends the run with no error and no wait.
			if (!IsRegistryKeyExist(RegistryMOMInstall))
			{
				return;
			}

			RegistryNotification_.WaitForKeyChange();

			RunMOM();
		}

		private void RunMOM()
		{
			try
			{
				string momFileName = "mom.exe";
				ProcessStartInfo startInfo = new ProcessStartInfo(momFileName);
				Process momProcess = new Process();
				momProcess.StartInfo = startInfo;
				momProcess.Start();
				int results = momProcess.Id;
				// Close only releases this Process object; mom.exe keeps running.
				momProcess.Close();
			}
			catch (System.ComponentModel.Win32Exception ewin32)
			{
				if (ewin32.NativeErrorCode == ERROR_FILE_NOT_FOUND)
				{
					Console.WriteLine(ewin32.Message + ". Check the path.");
					throw new Exception("MOM File not found");
				}
				else if (ewin32.NativeErrorCode == ERROR_ACCESS_DENIED)
				{
					Console.WriteLine(ewin32.Message + ". You do not have permission to run MOM.");
					throw new Exception("You do not have permission to run MOM.");
				}
				else
				{
					throw ewin32;
				}
			}
		}

        private static readonly string Software_Name = "software";
        private static readonly string Software_Wow6432Node_Name = @"software\wow6432node";
		private bool IsRegistryKeyExist(string key)
		{
			// Replace software with wow6432node in key

			if (IntPtr.Size == 8) // we are in 64bits 
			{
				// Lowercasing lets Contains and Replace match the mixed-case constant, and because
				// registry lookups ignore case the lowercased path still opens.
				key = key.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				if (!key.Contains(Software_Wow6432Node_Name))
				{
					// Replaces every "software" in the path, e.g. "software\priretia\ace\..."
					// becomes "software\wow6432node\priretia\ace\...".
					key = key.Replace(Software_Name.ToLower(System.Globalization.CultureInfo.InvariantCulture), Software_Wow6432Node_Name.ToLower(System.Globalization.CultureInfo.InvariantCulture));
				}
			}

			// OpenSubKey returns null for a missing key, which becomes false here.
			RegistryKey subKey =  Registry.LocalMachine.OpenSubKey(key);

			if (subKey == null)
			{
				return false;
			}

			subKey.Close();
			subKey = null;

			return true;
		}
	}
}
