/*
 * Shared error code strings for agent and connector conflicts, and the length rules for agent
 * passwords.
 */
namespace WelleRix.Contracts.Dto.Constants
{
    public static class Constants
    {
        public static string AgentConflictError = "ALTERR_AGENTCONFLICT_001";
        public static string ConnectorConflictError = "ALTERR_CONNECTOR_CONFLICT_001";

        public static short AgentPasswordLength = 37;
        public static short AgentPasswordMinNonAlpaNumericCharacters = 5;
    }
}
