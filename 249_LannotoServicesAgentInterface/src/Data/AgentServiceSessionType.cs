/*
 * Lists the four kinds of client session known to the agent.
 */
namespace Lannoto.Services.Agent.Interface.Data
{
	public enum AgentServiceSessionType
	{
		ManagementConsole,
		MspAgent,
		ErrorReporter,
		RestService
	}
}
