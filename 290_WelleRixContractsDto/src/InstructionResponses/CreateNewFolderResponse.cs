/*
 * Data contract reply to a folder creation request, giving the new folder's path and a
 * CreateNewFolderResult outcome value.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class CreateNewFolderResponse
    {
        [DataMember]
        public string NewFolderPath { get; set; }
        [DataMember]
        public CreateNewFolderResult Result { get; set; }
    }
}
