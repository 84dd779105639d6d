/*
 * Takes a command line's arguments as one request to the hub.
 */
namespace PRIRETIA.ACE.MOM.Foundation
{
    public interface IMOMCLIConnect
    {
        void HandleCLICommand(string[] args);
    }
}
