using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="AuthorizationManager"/> object.
    /// </summary>
    public class AuthorizationManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, so it works on any session whose reference type matches.
        /// </summary>
        public AuthorizationManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The type must be exactly "AuthorizationManager", or construction throws.
            if (mor.type != "AuthorizationManager")
                throw new InvalidCastException("AuthorizationManager");
        }
    }
}
