/*
 * Where a queued request came from: a client, the command line, or the system.
 */
namespace PRIRETIA.ACE.MOM.Foundation
{
    public enum EventSource
    {
        CCC,
        CLI,
        System
    }
}
