/*
 * Pairs a device identifier with a user session object.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class UserAuthentication
    {
        public string DeviceId { get; set; }
        public UserSession UserSession { get; set; }
        
    }
}
