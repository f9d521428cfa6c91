/*
 * Bundles one backup history, the list of files to restore and a config file as raw bytes; it
 * carries both Serializable and DataContract attributes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [Serializable]
    [DataContract]
    public class RestoreData
    {
        [DataMember]
        public BackupHistory BackupHistory { get; set; }

        [DataMember]
        public List<BackupFile> RestoreFileList { get; set; }

        [DataMember]
        public byte[] ConfigFile { get; set; }
    }
}
