using System;

namespace PRIRETIA.ACE.MOM.Implementation
{
    /// <summary>
    /// The consumer's side of the event hub: EventReceived tells that requests are queued, and
    /// GetNextEvent takes them in arrival order.
    /// </summary>
    public interface IEventManager
    {
        event EventHandler EventReceived;
        void StartEventReceive();
        void StopEventReceive();
        EventItem GetNextEvent();
        int GetEventCount();
    }
}
