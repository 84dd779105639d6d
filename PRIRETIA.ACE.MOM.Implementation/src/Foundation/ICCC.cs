namespace PRIRETIA.ACE.MOM.Foundation
{
    public interface ICCC : ICCCConnect
    {
    }
}
