/*
 * Converts the master encryption key between its plain-string Config form and its SecureString
 * ConfigCache form, copying the id and timestamps unchanged.
 */
using Lannoto.Contracts.Helpers;

namespace Lannoto.Contracts.Mappers.Credential
{
    public static class MasterEncryptionKeyMapper
    {
        public static Data.ConfigCache.MasterEncryptionKey ToSecureMasterEncryptionKey(
            this Data.Config.MasterEncryptionKey masterKey)
        {
            // A null key object and a key with a null or empty Key string both give null, so an
            // empty key is never wrapped into a SecureString.
            if (string.IsNullOrEmpty(masterKey?.Key))
            {
                return null;
            }

            return new Data.ConfigCache.MasterEncryptionKey
            {
                Id = masterKey.ID,
                Key = SecureStringHelper.ToSecureString(masterKey.Key),
                LastUsed = masterKey.LastUsed,
                InsertedOn = masterKey.InsertedOn
            };
        }

        public static Data.Config.MasterEncryptionKey ToUnsecureMasterEncryptionKey(
            this Data.ConfigCache.MasterEncryptionKey masterKey)
        {
            // Only the object is checked for null here; its Key is passed to the helper as it is.
            if (masterKey == null)
            {
                return null;
            }

            return new Data.Config.MasterEncryptionKey
            {
                ID = masterKey.Id,
                Key = SecureStringHelper.ToUnsecureString(masterKey.Key),
                LastUsed = masterKey.LastUsed,
                InsertedOn = masterKey.InsertedOn
            };
        }
    }
}
