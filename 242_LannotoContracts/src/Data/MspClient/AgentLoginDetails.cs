/*
 * Data contract holding only an agent password for serialization.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public class AgentLoginDetails
    {
        [DataMember]
        public string AgentPassword { get; set; }
    }
}
