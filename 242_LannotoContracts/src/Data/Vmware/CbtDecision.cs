/*
 * Six choices: full or scan, each Qactive or legacy, and CbtQactive enabled or disabled.
 */
namespace Lannoto.Contracts.Data.Vmware
{
    public enum CbtDecision
    {
        FullQactive,
        FullLegacy,
        ScanQactive,
        ScanLegacy,
        CbtQactiveEnabled,
        CbtQactiveDisabled
    }
}
