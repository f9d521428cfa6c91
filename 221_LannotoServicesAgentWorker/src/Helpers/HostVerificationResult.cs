/*
 * Outcome of verifying a host; Block is set to 3, so value 2 has no name.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public enum HostVerificationResult
    {
        Verified,
        RedirectToCluster,
        Block = 3
    }
}
