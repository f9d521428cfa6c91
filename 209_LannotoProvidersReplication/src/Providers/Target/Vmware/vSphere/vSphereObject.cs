/*
 * Root of the wrapper hierarchy, holding the session that every wrapper uses and rejecting a null
 * one.
 */
using System;
namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
    public abstract class vSphereObject
    {
        public readonly VmwareSession session;
        protected vSphereObject(VmwareSession session)
        {
            if (null == (this.session = session)) throw new ArgumentNullException(nameof(session));
        }
    }
}
