/*
 * Thin wrappers over Trace.WriteLine, with or without a category, that send MOM's messages to the
 * configured trace listeners.
 */
using System.Diagnostics;

namespace PRIRETIA.ACE.LOG.Foundation
{
    public static class MOMTrace
    {
        public static void WritetoTrace(string message)
        {
            Trace.WriteLine(message);
        }

        public static void WritetoTrace(string message, string category)
        {
            Trace.WriteLine(message, category);
        }
    }
}
