using System;
using Lannoto.PhysicalBackup.Contracts.Data.Api.License;

namespace Lannoto.PhysicalBackup.Contracts.Data.Licensing
{
    /// <summary>
    /// Fields read from a licence key.
    /// </summary>
    public class APBLicenseKeyObject
    {
        public string UniqueID;

        public DateTime? ExpiresOn;

        public string VersionCode;

        /// <remarks>
        /// If Qty is 0 then that means that the key is a Trial grade key
        /// </remarks>
        public string Qty;

        /// <summary>
        /// Edition as decoded from the key.
        /// </summary>
        public KeyEditions Edition;
    }
}
