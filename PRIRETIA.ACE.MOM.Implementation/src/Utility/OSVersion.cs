using System;

namespace PRIRETIA.ACE.MOM.Implementation.Utility
{
    internal static class OSVersion
    {
        /// <summary>
        /// True on Windows NT 5.1 (XP) or later.
        /// </summary>
        internal static bool IsXPOrHigher()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(5, 1);
        }
    }
}
