/*
 * Wraps a message bus proxy reference. After the base constructor's validation, sessions failing
 * CheckVersion("6.0") get NotSupportedException and other reference types get
 * InvalidCastException.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class MessageBusProxy : ManagedObject
    {
        public MessageBusProxy(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("6.0"))
            {
                throw new NotSupportedException(String.Format("MessageBusProxy is only supported for version >= 6.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // Reached only after the version gate has passed.
            if (mor.type != VimClient.TYPE_MESSAGE_BUS_PROXY)
            {
                throw new InvalidCastException("MessageBusProxy");
            }
        }
    }
}
