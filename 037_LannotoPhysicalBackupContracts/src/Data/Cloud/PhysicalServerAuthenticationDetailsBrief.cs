/*
 * Carries one access key for authenticating a physical server.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class PhysicalServerAuthenticationDetailsBrief
    {
        public string AccessKey { get; set; }
    }
}
