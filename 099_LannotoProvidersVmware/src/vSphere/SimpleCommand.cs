/*
 * Wraps a simple command reference, adding a "5.1" version gate and an exact type check to the
 * base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class SimpleCommand : ManagedObject
    {
        public SimpleCommand(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("5.1"))
            {
                throw new NotSupportedException(String.Format("SimpleCommand is only supported for version >= 5.1. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // Checked after the version gate, so an old session reports NotSupportedException
            // first.
            if (mor.type != VimClient.TYPE_SIMPLE_COMMAND)
            {
                throw new InvalidCastException("SimpleCommand");
            }
        }
    }
}
