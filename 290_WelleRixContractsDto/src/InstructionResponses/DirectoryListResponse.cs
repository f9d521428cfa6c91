/*
 * Data contract reply listing subdirectories as LannotoDirectoryInfo entries; the class never
 * creates the list, so it is null until set.
 */
using System;
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class DirectoryListResponse
    {
        [DataMember]
        public List<LannotoDirectoryInfo> SubDirectories { get; set; }
    }
}
