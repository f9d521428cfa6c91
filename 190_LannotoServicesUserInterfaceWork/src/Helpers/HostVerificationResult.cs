/*
 * Host verification outcomes; Block is set to 3, so no member has value 2.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public enum HostVerificationResult
    {
        Verified,

        RedirectToCluster,

        Block = 3
    }
}
