namespace PRIRETIA.ACE.MOM.Foundation
{
    /// <summary>
    /// The connection of a client process, handed to MOM when the client attaches.
    /// </summary>
    public interface ICCCConnect
    {
    }
}
