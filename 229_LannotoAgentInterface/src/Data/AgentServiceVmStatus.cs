/*
 * A WCF data contract in the agent interface data namespace.
 */
using System.Runtime.Serialization;

namespace Lannoto.Agent.Interface.Data
{
    [DataContract]
    public class AgentServiceVmStatus
    {


    }
}
