using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="FileManager"/> object.
    /// </summary>
    public class FileManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "FileManager" is accepted.
        /// </summary>
        public FileManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "FileManager")
                throw new InvalidCastException("FileManager");
        }
    }
}
