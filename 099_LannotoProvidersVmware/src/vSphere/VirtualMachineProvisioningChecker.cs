/*
 * Wraps a virtual machine provisioning checker reference, adding a "4.0" version gate and an exact
 * type check to the base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class VirtualMachineProvisioningChecker : ManagedObject
    {
        public VirtualMachineProvisioningChecker(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(String.Format("VirtualMachineProvisioningChecker is only supported for version >= 4.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // Runs after the version gate, so an old session with the wrong type reports
            // NotSupportedException.
            if (mor.type != VimClient.TYPE_VIRTUAL_MACHINE_PROVISIONING_CHECKER)
            {
                throw new InvalidCastException("VirtualMachineProvisioningChecker");
            }
        }
    }
}
