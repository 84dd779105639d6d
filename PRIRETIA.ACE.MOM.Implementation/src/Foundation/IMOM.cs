/*
 * Joins the client, command-line and test entry points into one contract.
 */
namespace PRIRETIA.ACE.MOM.Foundation
{
    public interface IMOM : IMOMConnect, IMOMCLIConnect, IMOMTest
    {
    }
}
