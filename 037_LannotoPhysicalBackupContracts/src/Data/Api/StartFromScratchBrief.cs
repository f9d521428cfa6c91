/*
 * Carries one flag telling whether a start-from-scratch request applies to the primary backup.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public class StartFromScratchBrief
    {
        public bool IsPrimary { get; set; }
    }
}
