/*
 * Wraps a VMware distributed virtual switch reference on top of DistributedVirtualSwitch, whose
 * constructor runs first. It then requires CheckVersion("4.0") to pass and the type to match
 * exactly.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class VmwareDistributedVirtualSwitch : DistributedVirtualSwitch
    {
        public VmwareDistributedVirtualSwitch(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(String.Format("VmwareDistributedVirtualSwitch is only supported for version >= 4.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // Construct maps this type string to this class rather than to the base switch class.
            if (mor.type != VimClient.TYPE_VMWARE_DISTRIBUTED_VIRTUAL_SWITCH)
            {
                throw new InvalidCastException("VmwareDistributedVirtualSwitch");
            }
        }
    }
}
