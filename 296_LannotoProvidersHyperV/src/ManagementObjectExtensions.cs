using System.Management;

namespace Lannoto.Providers.HyperV
{
    /// <summary>
    /// Shorthands for WMI association queries.
    /// </summary>
    public static class ManagementObjectExtensions
    {
        /// <summary>
        /// The objects of class relatedClass linked to obj through the association class
        /// relationshipClass.
        /// </summary>
        public static ManagementObjectCollection GetRelated(this ManagementObject obj, string relatedClass, string relationshipClass)
        {
            return obj.GetRelated(relatedClass, relationshipClass, null, null, null, null, false, null);
        }
    }
}
