using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// This object is used for vSphere's efficient change tracking.
    /// This class contains methods that exploit this change tracking.
    /// </summary>
    public class PropertyCollector : ManagedObject
    {
        /// <summary>
        /// Not cached; each read fetches the current filters from the server.
        /// </summary>
        public PropertyFilter[] filter
        {
            get
            {
                var refs = this.GetProperty<ManagedObjectReference[]>("filter");

                return refs?.Select(r => ManagedObject.Construct<PropertyFilter>(r, session)).ToArray();
            }
        }

        /// <summary>
        /// Use this method to retrieve only a subset of the results
        /// The returned result's token field contain pointer to 
        /// retrieve the same number of records until no result is left.
        /// </summary>
        /// <param name="specSet"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public RetrieveResult RetrievePropertiesEx(PropertyFilterSpec[] specSet, RetrieveOptions options)
        {
            // Returns at most the number of objects set in options. A non-null token in the result
            // means more pages remain.
            return session.Invoke(s => s.RetrievePropertiesEx(new RetrievePropertiesExRequest(mor, specSet, options)).returnval);
        }

        public RetrieveResult ContinueRetrievePropertiesEx(string token)
        {
            // Pass the token from the previous result; each call returns the next page.
            return session.Invoke(s => s.ContinueRetrievePropertiesEx(mor, token));
        }

        /// <summary>
        /// This is a more generalized version of collecting properties
        /// than the ManagedEntity.getMOREF family in that it allows
        /// retrieval of properties other than MOREF 
        /// 
        /// This allows one to retrieve multiple properties at a time.
        /// </summary>
        /// <param name="specSet">The spec set.</param>
        /// <returns></returns>
        public ObjectContent[] RetrieveProperties(PropertyFilterSpec[] specSet)
        {
            // Returns every matching object in one response, without paging.
            return session.Invoke(x => x.RetrieveProperties(new RetrievePropertiesRequest(mor, specSet))
                    .returnval);
        }

        /// <summary>
        /// This method creates a property filter
        /// </summary>
        /// <param name="specSet">The spec set.</param>
        /// <param name="partialUpdates">if set to <c>true</c> [partial updates].</param>
        /// <returns></returns>
        public PropertyFilter CreateFilter(PropertyFilterSpec specSet, bool partialUpdates)
        {
            // With partialUpdates true, updates report only the changed properties rather than
            // whole objects.
            return ManagedObject.Construct<PropertyFilter>(
                    session.Invoke(x => x.CreateFilter(mor, specSet, partialUpdates)), session);
        }


        /// <summary>
        /// Initializes a set of update tracking filters and obtains notifications
        /// of any detected update.
        /// This operation blocks until the server detects an change in one or more of
        /// the objects being monitored.
        /// </summary>
        /// <param name="version">Must represent the version obtained by previous operation</param>
        /// <returns></returns>
        public UpdateSet WaitForUpdatesEx(string version, WaitOptions options)
        {
            // Pass null as version on the first call, then pass the version from the previous
            // UpdateSet so only later changes are reported.
            return session.Invoke(x => x.WaitForUpdatesEx(this.mor, version, options));
        }

        /// <summary>
        /// This method cancels any ongoing wait for updates operation.
        /// See the WaitForUpdatesEx method for chaining notifications.
        /// </summary>
        public void CancelWaitForUpdates()
        {
            // Makes a pending WaitForUpdatesEx call on this collector return early.
            session.Invoke(x => x.CancelWaitForUpdates(mor));
        }

        public PropertyCollector(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            // Only the exact type name is accepted; other types throw InvalidCastException.
            if (mor.type != "PropertyCollector")
                throw new InvalidCastException("PropertyCollector");
        }


    }
}
