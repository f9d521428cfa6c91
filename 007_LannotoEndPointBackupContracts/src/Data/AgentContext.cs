/*
 * Holds one settable JWT string as an agent's context data.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class AgentContext
	{
		public string Jwt { get; set; }
	}
}
