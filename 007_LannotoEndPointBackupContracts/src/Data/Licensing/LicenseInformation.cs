/*
 * License details stored as protected text. Encrypt serializes the object to JSON and passes the
 * result to the cryptography provider. Decrypt unprotects the string and then deserializes it,
 * reversing those two steps.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.PortalModels.CBLink.EndPoint;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Licensing
{
    [DataContract]
    public class LicenseInformation
    {
        [DataMember]
        public bool IsEpmRegistered { get; set; }
        [DataMember]
        public string LicenseKey { get; set; }
        [DataMember]
        public string UniqueId { get; set; }
        [DataMember]
        public DateTime? ExpiresOn { get; set; }
        [DataMember]
        public string VersionCode { get; set; }
        [DataMember]
        public string Qty { get; set; }
        [DataMember]
        public int Free_Ep_Limit { get; set; }
        [DataMember]
        public CannotUseLicenseKeyReason CannotUseLicenseKeyReason { get; set; }
        [DataMember]
        public KeyEdition Edition { get; set; }

        public LicenseInformation()
        {
            // Edition starts as Unknown; Decrypt keeps this value when the JSON has a null
            // Edition, because null values are ignored.
            Edition = KeyEdition.Unknown;
        }

        public static string Encrypt(ICryptographyProvider cryptographyProvider, LicenseInformation licenseInformation)
        {
            // Every property is marked DataMember, so all of them go into the JSON before
            // protection, including LicenseKey.
            string jsonLicense = JsonConvert.SerializeObject(licenseInformation);
            return cryptographyProvider.ProtectString(jsonLicense);
        }

        public static LicenseInformation Decrypt(ICryptographyProvider cryptographyProvider, string encryptedString)
        {
            string decryptedString = cryptographyProvider.UnProtectString(encryptedString);
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Ignoring nulls and unknown members lets JSON with extra or null fields still
            // deserialize, leaving the constructor defaults in place for those fields.
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.MissingMemberHandling = MissingMemberHandling.Ignore;
            return JsonConvert.DeserializeObject<LicenseInformation>(decryptedString, settings);
        }

    }
}
