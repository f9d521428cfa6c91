/*
 * Describes one console instance for serialization, with its label, version, connection settings
 * and a count of communication errors, and implements ICmcInstance.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    [Serializable]
    public class CmcInstanceBrief : ICmcInstance
    {
        [DataMember]
        public string Label { get; set; }
               
        [DataMember]
        public string Version { get; set; }
               
        /// <summary>
        /// Nullable, so a missing attempt can be stored as null rather than as a sentinel date.
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedConnect { get; set; }
               
        [DataMember]
        public int CommunicationErrorCount { get; set; }
               
        [DataMember]
        public bool Exclude { get; set; }
               
        [DataMember]
        public CmcConnectionBrief ConnectionDetails { get; set; }
    }
}
