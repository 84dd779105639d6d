using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PRIRETIA.ACE.MOM.InstallProxy
{
	class RegistryNotification
	{
		const int INFINITE = -1;
		const long HKEY_LOCAL_MACHINE = 0x80000002;
		const long REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

		public event EventHandler RegistryKeyChanged;
		string key;

		public RegistryNotification(string key_)
		{
			key = key_;
		}

		/// <summary>
		/// Blocks the calling thread with no timeout until a change occurs.
		/// </summary>
		public void WaitForKeyChange()
		{
			// Auto-reset, initially unsignalled event that only the registry notification sets.
			IntPtr regEvent = CreateEvent(IntPtr.Zero, false, false, null);
			IntPtr subKey;
			RegOpenKey(new IntPtr(unchecked((int)HKEY_LOCAL_MACHINE)), key, out subKey);
			// Asynchronous with watchSubTree, so the event is signalled on the first value set
			// anywhere under the key.
			RegNotifyChangeKeyValue(subKey, true, (int)REG_NOTIFY_CHANGE_LAST_SET, regEvent, true);
			// INFINITE (-1) means the wait never times out.
			WaitForSingleObject(regEvent, INFINITE);
			CloseHandle(regEvent);
			if (RegistryKeyChanged != null)
			{
				RegistryKeyChanged(this, EventArgs.Empty);
			}
		}

		[DllImport("kernel32.dll")]
		private static extern IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

		[DllImport("advapi32.dll")]
		private static extern IntPtr RegOpenKey(IntPtr key, string subKey, out IntPtr resultSubKey);

		[DllImport("advapi32.dll")]
		static extern long RegNotifyChangeKeyValue(IntPtr key, bool watchSubTree, int notifyFilter, IntPtr regEvent, bool async);

		[DllImport("kernel32.dll")]
		static extern long WaitForSingleObject(IntPtr handle, int timeOut);

		[DllImport("kernel32.dll")]
		static extern IntPtr CloseHandle(IntPtr handle);
	}
}
