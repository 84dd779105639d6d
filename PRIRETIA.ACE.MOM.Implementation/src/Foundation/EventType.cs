/*
 * The kinds of request the event hub queues, from client attach and detach to lifecycle commands.
 */
namespace PRIRETIA.ACE.MOM.Foundation
{
    public enum EventType
    {
        Attached,
        Detached,
        StartComponent,
        StopComponent,
        Install,
        ShutDown,
        StopAllCCCs,
        Quiesce,
        Resume,
        ReStart,
        Dispose,
        Rebuild
    }
}
