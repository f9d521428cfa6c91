/*
 * Named numeric codes for restore control messages; the unassigned members continue the numbering.
 */
namespace Lannoto.Store.Buses
{
    public enum RestoreControlCommands
    {
        Abort = 0,
        SendMapping = 1,
        End = 2,
        SendFinalData,
        ReceivedFinalData
    }
}
