using System.Runtime.InteropServices;
using PRIRETIA.ACE.LOG.Foundation;
using PRIRETIA.ACE.MOM.Implementation.Utility;
using System.Diagnostics;

namespace PRIRETIA.ACE.MOM.Implementation
{
    /// <summary>
    /// Reports whether this process runs in the active console session, so callers can tell a local
    /// session from a disconnected or switched-away one.
    /// </summary>
    internal sealed class CurrentUserSessionID
    {
        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        public CurrentUserSessionID()
        {}
        /// <summary>
        /// Returns whether the current user session is the active console session.
        /// On XP and above it compares the process session ID with the console session ID, otherwise it returns true.
        /// </summary>
        internal bool IsCurrentSessionActive()
        {
            // Defaults to true, so systems older than XP are always treated as the active session.
            bool res = true;

            if(OSVersion.IsXPOrHigher())
            {
                Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                // Returns the session attached to the physical console, which can differ from this
                // process's session under fast user switching or remote sessions.
                int id = WTSGetActiveConsoleSessionId();

                MOMTrace.WritetoTrace("My Session ID is: " + currentProcess.SessionId.ToString());
                MOMTrace.WritetoTrace("System Active Session ID is: " + id.ToString());

                if (currentProcess.SessionId == id)
                {
                    res = true;
                }
                else
                {
                    res = false;
                }

                // Releases the Process handle here, since the object is not used after the
                // comparison.
                currentProcess.Close();
            }
            else
            {
                res = true;
            }

            return res;
        }
    }
}
