/*
 * Carries one virtual machine's backup placement (location, pool, primary and drive-rotation
 * flags, location type and path) as the input that ConfigData.GetVmsNotConfigured checks against
 * the configuration.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.History.StorageBilling.Helpers
{
   public class BillingVirtualMachineDetails
   {
      public string VmId { get; set; }

      public string BackupLocationId { get; set; }

      public string BackupLocationPoolId { get; set; }

      public bool IsPrimaryLocation { get; set; }

      public bool IsDriveRotation { get; set; }

      public long LastUpdatedTicks { get; set; }

      public LocationType BackupLocationType { get; set; }

      public string LocationPath { get; set; }
   }
}
