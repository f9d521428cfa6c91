/*
 * Wraps a server reference as a DatastoreNamespaceManager. It refuses sessions that fail the 5.5
 * version check and references whose type is not exactly "DatastoreNamespaceManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="DatastoreNamespaceManager"/> object.
    /// </summary>
    public class DatastoreNamespaceManager : ManagedObject
    {
        public DatastoreNamespaceManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("5.5"))
            {
                // The message reports the session's own numbers; for example, apiMajor 5 and
                // apiMinor 1 give "Session has version 5.1.".
                throw new NotSupportedException(
                    String.Format("DatastoreNamespaceManager is only supported for version >= 5.5. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "DatastoreNamespaceManager")
                throw new InvalidCastException("DatastoreNamespaceManager");
        }
    }
}
