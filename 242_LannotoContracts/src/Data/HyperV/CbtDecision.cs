/*
 * Choice of method: Full, Scan, Cbt or None; Full is value 0.
 */
namespace Lannoto.Contracts.Data.HyperV
{
    public enum CbtDecision
    {
        Full,
        Scan,
        Cbt,
        None
    }
}
