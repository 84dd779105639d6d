/*
 * Waits for a value change under a key in the 32-bit view of HKEY_LOCAL_MACHINE, using Win32
 * registry notification. WaitForKeyChange opens the key and arms an asynchronous notification on
 * an unnamed auto-reset event. It blocks on that event, closes both handles, and only then reports
 * an error or raises RegistryKeyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PRIRETIA.ACE.MOM.InstallProxy
{
	class RegistryNotification
	{
		const int INFINITE = -1;
		const long HKEY_LOCAL_MACHINE = 0x80000002;
		const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
		// The 32-bit view, the one InstallProxy_Main checks for the key, also from a 64-bit process.
		const int KEY_NOTIFY_WOW64_32KEY = 0x0010 | 0x0200;

		public event EventHandler RegistryKeyChanged;
		string key;

		public RegistryNotification(string key_)
		{
			key = key_;
		}

		/// <summary>
		/// Blocks the calling thread with no timeout until a change occurs; throws Win32Exception when
		/// the key cannot be opened or watched.
		/// </summary>
		public void WaitForKeyChange()
		{
			IntPtr regEvent = CreateEvent(IntPtr.Zero, false, false, null);
			IntPtr subKey;
			// The unchecked cast makes the 0x80000002 predefined-handle constant fit the int
			// overload of IntPtr.
			int error = RegOpenKeyEx(new IntPtr(unchecked((int)HKEY_LOCAL_MACHINE)), key, 0, KEY_NOTIFY_WOW64_32KEY, out subKey);
			if (error == 0)
			{
				// With async set, the call returns at once and the event is signalled later. The
				// filter reports value writes in the key and, because watchSubTree is set, in all
				// its subkeys.
				error = RegNotifyChangeKeyValue(subKey, true, REG_NOTIFY_CHANGE_LAST_SET, regEvent, true);
			}
			if (error == 0)
			{
				WaitForSingleObject(regEvent, INFINITE);
			}
			RegCloseKey(subKey);
			CloseHandle(regEvent);
			// Throwing only after cleanup keeps the event handle from staying open when a call
			// fails.
			if (error != 0)
			{
				throw new Win32Exception(error);
			}
			if (RegistryKeyChanged != null)
			{
				RegistryKeyChanged(this, EventArgs.Empty);
			}
		}

		[DllImport("kernel32.dll")]
		private static extern IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

		[DllImport("advapi32.dll")]
		private static extern int RegOpenKeyEx(IntPtr key, string subKey, int options, int samDesired, out IntPtr resultSubKey);

		[DllImport("advapi32.dll")]
		static extern int RegCloseKey(IntPtr key);

		[DllImport("advapi32.dll")]
		static extern int RegNotifyChangeKeyValue(IntPtr key, bool watchSubTree, int notifyFilter, IntPtr regEvent, bool async);

		[DllImport("kernel32.dll")]
		static extern long WaitForSingleObject(IntPtr handle, int timeOut);

		[DllImport("kernel32.dll")]
		static extern IntPtr CloseHandle(IntPtr handle);
	}
}
