/*
 * A plain class without DataContract, so WCF serializes its public read-write members.
 */
namespace Lannoto.Agent.Interface.Data
{
    public class AgentServiceVmDeleteParameters
    {

    }
}
