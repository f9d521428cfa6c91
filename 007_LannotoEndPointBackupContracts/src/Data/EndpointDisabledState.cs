/*
 * Enumerates whether an endpoint is enabled or disabled, and why.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public enum EndpointDisabledState
	{
		Enabled			= 0,
		Disabled		= 1
		,AccessPolicyNotRemoved	= 2
		,AccessPolicyNotCreated = 3
		,Unknown = Enabled
		,NotDisabled = Enabled
		,DisabledByCmc = 4
		,DisabledByCustomer = 5
		,DisabledByByEndpointManager = 6
		,DeletionRequested = 7
		,AccessPolicyExpired = 8
	}
}
