/*
 * Derives an AES-256 key from each supplied password and indexes the keys by their key check
 * value, so a caller holding a stored check value can find the matching key. Successful lookups
 * through TryGetEncryptionKey flag the entry as used, and GetUsedPasswords later reports which
 * passwords actually served a lookup. Disposing clears every held key and empties the index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Providers.Controllers.Common.Operations
{
    public sealed class EncryptionKeyCollection : IDisposable
    {
        /// <summary>
        /// Keyed by key check value, so two passwords yielding the same check value keep only the
        /// first one added.
        /// </summary>
        private readonly Dictionary<long, KeyDetail> _keyDetails = new Dictionary<long, KeyDetail>();

        public EncryptionKeyCollection(IEnumerable<string> passwords)
        {
            // A null sequence leaves the collection empty, and null or empty passwords are
            // skipped.
            if (passwords != null)
            {
                foreach (var pwd in passwords)
                {
                    if (!string.IsNullOrEmpty(pwd))
                    {
                        // The key is derived before the duplicate check, so a duplicate password
                        // still pays the full derivation cost.
                        var keyDetail = new KeyDetail(pwd);
                        try
                        {
                            // Add throws ArgumentException on a duplicate check value; nulling
                            // keyDetail after a successful add makes the finally block clear only
                            // a key that was not stored, so stored keys stay live until Dispose.
                            _keyDetails.Add(keyDetail.Kcv, keyDetail);
                            keyDetail = null;
                        }
                        catch (ArgumentException)
                        {
                            //password has been added with the same key, lets ignore it
                        }
                        finally
                        {
                            keyDetail?.Clear();
                        }
                    }
                }
            }
        }

        public bool ContainsEncryptionKey(long kcv)
        {
            return _keyDetails.ContainsKey(kcv);;
        }

        public IEnumerable<string> GetUsedPasswords()
        {
            // Evaluated lazily, so the result reflects IsUsed flags at enumeration time, not when
            // this method is called.
            return _keyDetails.Where(kvp => kvp.Value.IsUsed).Select(kvp => kvp.Value.Pwd);
        }

        public bool TryGetEncryptionKey(long kcv, out EncryptionKey encryptionKey)
        {
            if (_keyDetails.TryGetValue(kcv, out var keyDetail))
            {
                encryptionKey = keyDetail.Key;
                // Only a successful lookup here marks the password as used; ContainsEncryptionKey
                // never does.
                keyDetail.IsUsed = true;
                return true;
            }
            encryptionKey = null;
            return false;
        }

        public void Dispose()
        {
            foreach (var keyDetail in _keyDetails)
            {
                // The stored Key instances are the ones handed out by TryGetEncryptionKey, so keys
                // already given to callers are cleared too.
                keyDetail.Value.Clear();
            }
            _keyDetails.Clear();
        }

        private sealed class KeyDetail
        {
            public readonly string Pwd;
            public readonly EncryptionKey Key;
            public readonly long Kcv;
            public bool IsUsed;

            public KeyDetail(string pwd)
            {
                Pwd = pwd;
                // The algorithm, the pepper constant and the count are fixed, so the same password
                // always yields the same key and check value.
                Key = EncryptionKey.Create(Lannoto.Common.Encryption.EncryptionAlgorithm.Aes256, Pwd, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
                Kcv = Key.GenerateKeyCheckValue();
            }

            public void Clear()
            {
                Key.Clear();
            }
        }
    }
}
