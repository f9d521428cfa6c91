/*
 * Carries the customer, cluster, VM and host details of a replication session and converts them to
 * and from a JSON string. ReplicationSession builds one from its job data. IsValid checks that
 * every field is filled and that both enums hold a concrete value, while the two conversion
 * operators let the object travel as plain text.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Newtonsoft.Json;
using System;

namespace Lannoto.Providers.Replication.Data
{
    public class ReplicationExtraDetails
    {
        public string CustomerDisplayName { get; set; }
        /// <summary>
        /// Empty strings pass; only null fails. Enum.IsDefined rejects numbers cast into the enums
        /// that have no named member, such as a stray value read from JSON.
        /// </summary>
        public bool IsValid => CustomerDisplayName != null
                               && ClusterId != null
                               && VmName != null
                               && VmId != null
                               && HostName != null
                               && HostId != null
                               && Enum.IsDefined(typeof(HostType), HostType)
                               && HostType != HostType.Unknown
                               && Enum.IsDefined(typeof(HostOperatingSystemType), OsType)
                               && OsType != HostOperatingSystemType.Unknown;
        public string ClusterId { get; set; }
        public string VmName { get; set; }
        public string VmId { get; set; }
        public string HostName { get; set; }
        public string HostId { get; set; }
        public HostType HostType { get; set; }
        public HostOperatingSystemType OsType { get; set; }

        /// <summary>
        /// A null object becomes the JSON literal "null", which the explicit conversion below turns
        /// back into null.
        /// </summary>
        public static implicit operator string(ReplicationExtraDetails d)
        {
            return d != null
                ? JsonConvert.SerializeObject(d)
                : "null";
        }

        public static explicit operator ReplicationExtraDetails(string s)
        {
            if (s == null)
                return null;
            try
            {
                return JsonConvert.DeserializeObject<ReplicationExtraDetails>(s);
            }
            catch
            {
                // Any parse failure surfaces as InvalidCastException, and the original exception
                // is not attached.
                throw new InvalidCastException();
            }
        }
    }
}
