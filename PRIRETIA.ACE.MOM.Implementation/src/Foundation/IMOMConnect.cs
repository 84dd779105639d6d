/*
 * Lets a client process announce its attach and detach by process id.
 */
namespace PRIRETIA.ACE.MOM.Foundation
{
    public interface IMOMConnect
    {
        void Attach(int pid, ICCCConnect RemoteCCC);
        void Detach(int pid);
    }
}
