/*
 * Outcome of a backup source request: either a file name and checksum bytes, or an error message.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigBackup
{
    [Serializable][DataContract]
    public class BackupSourceReturn
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public byte[] Checksum { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// This is not a data member, so it is recomputed from ErrorMessage after transfer; null or
        /// "" mean no error.
        /// </summary>
        public bool ErrorOccured => !string.IsNullOrEmpty(this.ErrorMessage);
    }
}
