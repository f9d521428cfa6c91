/*
 * Signature provider that does no work: signing returns an empty array, and verification returns
 * without checking anything.
 */
using Lannoto.Store.Foundation.Contracts.Integrity;
using System;

namespace Lannoto.Store.Foundation.Providers.Common.Integrity
{
    internal class DefaultObjectSignatureProvider : IObjectSignatureProvider
    {
        public byte[] GetSignature(string objectKey, byte[] objectDataHash)
        {
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Never throws, whatever signature, key or hash it is given.
        /// </summary>
        public void VerifySignature(byte[] signature, string objectKey, byte[] objectDataHash = null)
        {

        }

    }
}
