/*
 * Groups a list of encryption key strings under an id within one realm.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class KeyGroup
    {
        public string Id;
        public Guid RealmId;
        public List<string> EncryptionKeys;
    }
}
