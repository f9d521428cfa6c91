/*
 * Wraps an option manager reference with no version check. After the base constructor's
 * validation, any other reference type throws InvalidCastException.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class OptionManager : ManagedObject
    {
        public OptionManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_OPTION_MANAGER)
            {
                throw new InvalidCastException("OptionManager");
            }
        }
    }
}
