/*
 * Carries a single license key string for a physical server.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class PhysicalServerLicenseBrief
    {
        public string Key { get; set; }
    }
}
