namespace Lannoto.UI.Service.Helpers
{
	// LOB represents line of business control.
	public enum HostVerificationResult
	{
		// The host being verified is not clustered.
		Verified,

		// The host being verified is a part of a cluster.
		RedirectToCluster,

		// Host has falied LOB check.
		Block = 3
	}
}
