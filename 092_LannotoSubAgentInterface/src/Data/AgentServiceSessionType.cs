/*
 * Names the kinds of agent service session, with BackupAgent as its sole value.
 */
namespace Lannoto.SubAgent.Interface.Data
{
    public enum AgentServiceSessionType
    {
        BackupAgent
    }
}
