/*
 * Data contract returned through TestConnectionWithStatus's out status parameter.
 */
using System.Runtime.Serialization;

namespace Lannoto.Agent.Interface.Data
{
    [DataContract]
    public class AgentServiceStatus
    {


    }
}
