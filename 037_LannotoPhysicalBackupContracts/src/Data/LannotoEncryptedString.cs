/*
 * Holds a string that is serialized as a data contract member and converts it to and from
 * protected form through an ICryptographyProvider. Implicit conversions let it stand in for a
 * plain string. EncryptString returns protected text without changing the held value, whereas
 * DecryptString overwrites the held value.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    [DataContract]
    public class LannotoEncryptedString
    {
        [DataMember]
        protected string value;

        public LannotoEncryptedString(string value)
        {
            this.value = value;
        }

        public static implicit operator string(LannotoEncryptedString encryptString)
        {
            // A null wrapper converts to a null string instead of throwing.
            if (encryptString == null)
            {
                return null;
            }

            return encryptString.value;
        }

        public static implicit operator LannotoEncryptedString(string encryptString)
        {
            return new LannotoEncryptedString(encryptString);
        }

        public string EncryptString(ICryptographyProvider cryptographyProvider)
        {
            return cryptographyProvider.ProtectString(value);
        }

        public void DecryptString(ICryptographyProvider cryptographyProvider, string encryptedString)
        {
            value = cryptographyProvider.UnProtectString(encryptedString);
        }

        public bool IsSame(string value)
        {
            // Uses ordinal string equality, so two null values count as the same.
            return this.value == value;
        }

        public bool IsSame(LannotoEncryptedString value)
        {
            // The argument must be non-null, because its field is read directly.
            return this.value == value.value;
        }

        public bool IsNull()
        {
            return value == null;
        }

        public bool IsNullOrEmpty()
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
