/*
 * Answer telling whether a requested restore version is available.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestoreVersionAvailability
    {
        public bool RestoreVersionAvailable { get; set; }
    }
}
