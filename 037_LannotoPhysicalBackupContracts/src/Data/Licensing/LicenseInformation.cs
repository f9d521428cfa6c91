/*
 * License state kept between runs, written as JSON text that an ICryptographyProvider protects and
 * read back the same way. EncryptStringObject and DecryptString form a pair: given the same
 * provider, the second turns what the first returns back into a new object.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Contracts.Data.Licensing
{
    /// <summary>
    /// This data has to be serializable
    /// </summary>
    [DataContract]
    public class LicenseInformation
    {
        [DataMember]
        public bool IsAPBRegistered { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string UniqueId { get; set; }

        [DataMember]
        public DateTime? ExpiresOn { get; set; }

        [DataMember]
        public string VersionCode { get; set; }

        [DataMember]
        public bool ActivateCallHome { get; set; }

        [DataMember]
        public DateTime LastCallHome { get; set; }

        [DataMember]
        public DateTime FirstInstallDate { get; set; }

        [DataMember]
        public string Qty { get; set; }

        [DataMember]
        public CannotUseLicenseKeyReason CannotUseLicenseKeyReason { get; set; }

        [DataMember]
        public KeyEditions Edition { get; set; }

        /// <summary>
        /// Edition starts unknown, call home off, and LastCallHome at the current UTC time.
        /// </summary>
        public LicenseInformation()
        {
            Edition = KeyEditions.LANNOTO_PHYSICALBACKUP_UNKNOWN;
            ActivateCallHome = false;
            LastCallHome = DateTime.UtcNow;
        }

        public string EncryptStringObject(ICryptographyProvider cryptographyProvider)
        {
            // Serializes with default settings, so null values are written too.
            string json = JsonConvert.SerializeObject(this);
            return cryptographyProvider.ProtectString(json);
        }

        /// <summary>
        /// Uses no state of this instance and returns a new object. Json.NET runs the parameterless
        /// constructor first. Because null values and unknown JSON members are ignored, any value
        /// missing from or null in the stored JSON keeps the constructor's default, such as an
        /// unknown Edition.
        /// </summary>
        public LicenseInformation DecryptString(ICryptographyProvider cryptographyProvider, string encryptedString)
        {
            string json = cryptographyProvider.UnProtectString(encryptedString);

            JsonSerializerSettings settings =
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

            return JsonConvert.DeserializeObject<LicenseInformation>(json, settings);
        }
    }
}
