/*
 * Holds one queued request: its origin, kind, sending connection, process ID, and any command
 * text, parameters and component list.
 */
using System;

using PRIRETIA.ACE.MOM.Foundation;

namespace PRIRETIA.ACE.MOM.Implementation
{
    public sealed class EventItem
    {
        static internal readonly int EventTypeMax = 23;

        public EventSource Source;
        public EventType Type;
        public ICCCConnect CCCSender;
        public int PID;
        public string CommandString;
        public string[] Parameter;
        public string[] ComponentsList;
    }
}
