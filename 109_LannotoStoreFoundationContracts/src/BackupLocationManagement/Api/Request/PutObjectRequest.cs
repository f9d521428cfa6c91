/*
 * Describes one upload: the key, source stream and secured flag are fixed at construction, while
 * the payload hash, keep-until date and metadata stay settable afterwards.
 */
using System;
using System.IO;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request
{
    public class PutObjectRequest
    {
        public readonly string Key;
        public readonly Stream Src;
        public readonly bool ObjectSecured;
        public byte[] PayloadHash;
        public DateTime? KeepUntil;
        public ObjectMetadata ObjectMetadata;

        public PutObjectRequest(string key, Stream src, bool objectSecured, byte[] payloadHash = null)
        {
            Key = key;
            Src = src;
            ObjectSecured = objectSecured;
            PayloadHash = payloadHash;
        }
    }
}
