/*
 * Registers with a customer entity id, unregisters, and fetches MSP details from authentication
 * details; both registration calls return a bool.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api
{
    public interface IAccess
    {
        PhysicalServerMspDetailsBrief GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails);
        bool Register(string customerEntityId);
        bool Unregister();
    }
}
