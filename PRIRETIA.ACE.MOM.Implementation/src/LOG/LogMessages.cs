/*
 * Writes an exception's full text to the trace listeners under the category Exception.
 */
using System;
using System.Diagnostics;

namespace PRIRETIA.ACE.LOG.Foundation
{
    public static class LogMessages
    {
        public static void Exception(Exception ex)
        {
            Trace.WriteLine(ex.ToString(), "Exception");
        }
    }
}
