using System;

namespace PRIRETIA.ACE.MOM.Foundation
{
    /// <summary>
    /// Base of MOM's objects that are reached from other processes by reference.
    /// </summary>
    public abstract class MBRO : MarshalByRefObject
    {
    }
}
