/*
 * Restore payload holding a backup history, the files to restore and the raw bytes of a
 * configuration file. It is marked for both data contract and binary serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    [Serializable]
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
