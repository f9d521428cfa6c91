/*
 * Describes one directory by its name and full path, with two flags telling whether it holds
 * subdirectories and whether it holds files.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.DriveManagement
{
    [Serializable]
    [DataContract]
    public class LannotoDirectoryInfo
    {
        [DataMember]
        public string DirectoryName { get; set; }

        [DataMember]
        public string DirectoryFullPath { get; set; }

        [DataMember]
        public bool HasChildDirectories { get; set; }

        [DataMember]
        public bool HasFiles { get; set; }
    }
}
