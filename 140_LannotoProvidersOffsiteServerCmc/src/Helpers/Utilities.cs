using System.Web.Security;
using WelleRix.Contracts.Dto.Constants;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Helpers
{
    public static class Utilities
    {
        public static string ProductName { get; set; }

        public static string GenerateUserPassword()
        {
            // Membership.GeneratePassword throws if the length is outside 1 to 128 or the minimum
            // count of non-alphanumeric characters is greater than the length.
            return Membership.GeneratePassword((int)Constants.AgentPasswordLength, (int)Constants.AgentPasswordMinNonAlpaNumericCharacters);
        }
    }
}
