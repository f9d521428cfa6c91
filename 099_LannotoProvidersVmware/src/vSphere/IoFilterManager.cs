/*
 * Wraps a server reference as an IoFilterManager. It refuses sessions failing the 6.0 check and
 * references whose type is not exactly "IoFilterManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="IoFilterManager"/> object.
    /// </summary>
    public class IoFilterManager : ManagedObject
    {
        public IoFilterManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The version test comes first, so an unsupported session throws NotSupportedException
            // even for a reference of another type.
            if (!session.CheckVersion("6.0"))
            {
                throw new NotSupportedException(
                    String.Format("IoFilterManager is only supported for version >= 6.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "IoFilterManager")
                throw new InvalidCastException("IoFilterManager");
        }
    }
}
