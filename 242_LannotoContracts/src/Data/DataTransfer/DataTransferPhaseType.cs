/*
 * Marks a phase as First, Second, Single or Marquee; First is 0.
 */
namespace Lannoto.Contracts.Data.DataTransfer
{
    public enum DataTransferPhaseType
    {
        First,
        Second,
        Single,
        Marquee,
    }
}
