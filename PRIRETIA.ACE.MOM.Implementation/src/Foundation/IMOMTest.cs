/*
 * Takes a test message, given as an argument array, as a request.
 */
namespace PRIRETIA.ACE.MOM.Foundation
{
    public interface IMOMTest
    {
        void ReceiveTestMessage(string[] message);
    }
}
