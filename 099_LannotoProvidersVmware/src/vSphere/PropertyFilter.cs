using System;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// This managed object represents a single monitored object set. Contains changes 
    /// detector setting for vSphere's change tracking facility to exploit.
    /// </summary>
    public class PropertyFilter : ManagedObject
    {

        /// <summary>
        /// Returns a bool value indicating whether or not it is
        /// capable of handling partial updates in the ObjectContent 
        /// data object
        /// </summary>
        public bool partialUpdates
        {
            get
            {
                var x = this.GetProperty<bool?>("partialUpdates");
                // A missing value throws, so this property never quietly returns false.
                if (!x.HasValue) throw new Exception("could not retrieve partialUpdates property");

                return x.Value;
            }
        }

        /// <summary>
        /// Returns an instance of PropertyFilterSpec object that specifies what
        /// object property value should be monitored.
        /// </summary>
        public PropertyFilterSpec spec
        {
            get
            {
                var x = this.GetProperty<PropertyFilterSpec>("spec");
                // Not cached; each read calls the server and throws on null.
                if (x == null) throw new Exception("could not retrieve spec property");
                return x;
            }
        }

        public void DestroyPropertyFilter()
        {
            // Ends monitoring for this filter; the server-side filter is removed.
            this.session.Invoke(x => x.DestroyPropertyFilter(mor));
        }

        public PropertyFilter(ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Only the exact type name is accepted; other types throw InvalidCastException.
            if (mor.type != "PropertyFilter")
                throw new InvalidCastException("PropertyFilter");
        }

    }
}
