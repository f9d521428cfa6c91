namespace Lannoto.EndPointBackup.Contracts.Data
{
	/// <summary>
	/// Whether an endpoint is enabled, or which access policy step failed.
	/// </summary>
	public enum EndpointDisabledState
	{
		Enabled			= 0,
		Disabled		= 1
		,AccessPolicyNotRemoved	= 2
		,AccessPolicyNotCreated = 3
	}
}
