/*
 * Wires a trace-writing consumer to the event hub, starts event receipt, queues the command line
 * as a request, then disposes the hub before Main returns.
 */
using System;

using PRIRETIA.ACE.LOG.Foundation;

namespace PRIRETIA.ACE.MOM.Implementation
{
    /// <summary>
    /// mom.exe: hands its command line to the event hub and traces each request that it queues.
    /// </summary>
    class MOMProgram
    {
        [STAThread]
        private static void Main(string[] args)
        {
            EventManager eventManager = new EventManager();
            eventManager.EventReceived += delegate(object sender, EventArgs e)
            {
                EventItem item;
                // The handler drains until GetNextEvent returns null, so one raise can trace
                // several queued items.
                while ((item = eventManager.GetNextEvent()) != null)
                {
                    // Parameter is null when no extra arguments were given, so it prints as empty.
                    MOMTrace.WritetoTrace("Event: " + item.Type + ", Source: " + item.Source + ", PID: " + item.PID
                        + ", CommandString: " + item.CommandString
                        + ", Parameter: " + (item.Parameter == null ? "" : String.Join(" ", item.Parameter)));
                }
            };
            eventManager.StartEventReceive();
            eventManager.HandleCLICommand(args);
            eventManager.Dispose(true);
        }
    }
}
