/*
 * Returns the status of a connection test as one enum value, under the property name
 * aosConnectionStatus.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{

    [DataContract]
    [System.Serializable]
    public class TestAosConnectionResponse
    {
        [DataMember]
        public AosConnectionStatus aosConnectionStatus { get; set; }
    }
}
