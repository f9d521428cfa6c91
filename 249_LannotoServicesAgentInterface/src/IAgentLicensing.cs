/*
 * Declares the licensing operations that WCF clients call, in four groups: host-level calls, the
 * perpetual licence store, subscription management and per-VM assignment. Key-checking calls
 * return a CannotUseLicenseKeyReason out value next to the ServiceReturn, so callers can tell why
 * a key was refused. Every parameter and return type crosses the WCF boundary, so each must be
 * serializable.
 */
namespace Lannoto.Services.Agent.Interface
{
	using System.Collections.Generic;
    using System.ServiceModel;

    using Lannoto.Contracts.Data.Services;
	using Lannoto.Services.UserInterface.Interface.Dto;
	using Lannoto.Vmb.SharedContracts.Data.Config;
	using Lannoto.Vmb.SharedContracts.Data.Licensing;
    using Lannoto.Contracts.Data.Licensing;
    using Lannoto.Contracts.Data.Updates;
    using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
    using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;

    /// <summary>
    /// WCF contract for licence work on hosts, virtual machines and the licence store. Results
    /// travel in a ServiceReturn, with extra values in out parameters.
    /// </summary>
    [ServiceContract]
	public interface IAgentLicensing
	{
		/// <summary>
		/// Takes the whole HostBase, not an id, and returns the resulting key details through
		/// licenseDetails.
		/// </summary>
		[OperationContract]
		ServiceReturn GenerateAndAssignTrialKey(HostBase host, out LicenseDetails licenseDetails);

		/// <summary>
		/// Returns a bare list with no ServiceReturn wrapper. Each tuple entry pairs a host with a
		/// failure reason and licence details.
		/// </summary>
		[OperationContract]
		List<(HostBase host, CannotUseLicenseKeyReason failureReason, LicenseDetails licenseDetails)> GetLicenseDetailsForHosts(bool verifyKey);

		/// <summary>
		/// Single-host form that is addressed by a hostId string rather than a HostBase.
		/// </summary>
		[OperationContract]
		ServiceReturn GetLicenseDetailsForHost(string hostId, bool verifyKey, out LicenseDetails licenseDetails, out CannotUseLicenseKeyReason failureReason);

		/// <summary>
		/// Returns the details in the ServiceReturn's generic payload instead of through out
		/// parameters.
		/// </summary>
		[OperationContract]
		ServiceReturn<List<LicenseDetails>> GetLicenseDetailsForAllHost(bool verifyKey);

		/// <summary>
		/// The signed key arrives as a string, and any rejection comes back in failureReason.
		/// </summary>
		[OperationContract]
		ServiceReturn AssignLicenseKeyToHost(HostBase host, string signedLicenseKey, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn UnassignLicenseKeyFromHost(HostBase host);

		[OperationContract]
		ServiceReturn<CheckForUpdateDetails> CheckForUpdate(bool manualCheck);

		/// <summary>
		/// The only member of this contract that takes a session token.
		/// </summary>
		[OperationContract]
		ServiceReturn NotifyHostPushed(string sessionToken, List<HostBase> hosts);

		/// <summary>
		/// Reports the check result through the SmaLicenseCheckResultApBrief out value.
		/// </summary>
		[OperationContract]
		ServiceReturn SafeSmaExpiryCheck(List<SmaLicenseApBrief> licensing, out SmaLicenseCheckResultApBrief licenseResult);

		[OperationContract]
		ServiceReturn<List<LicenseAssignments>> GetLicensesAssignments();

		#region Perpetual

		/// <summary>
		/// Returns a bare list with no ServiceReturn, so a failure cannot be reported through a
		/// result object.
		/// </summary>
		[OperationContract]
		List<LicenseDetails> GetLicenses(bool validate);

		[OperationContract]
		ServiceReturn<LicenseDetails> GetLicenseDetailsForLicenseKey(string licenseKey, out CannotUseLicenseKeyReason failureReason);

		/// <summary>
		/// Takes a signed key string, while AddSubscriptionLicense takes a details object, and both
		/// report failureReason.
		/// </summary>
		[OperationContract]
		ServiceReturn AddPerpetualLicense(string signedLicenseKey, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn AddSubscriptionLicense(SubscriptionLicenseDetails subscriptionLicenseDetails, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn RemoveLicense(string licenseKey);

		#endregion

		#region Subscription

		[OperationContract]
		ServiceReturn ResetSubscriptionLicenseUsage(string licenseKey);

		[OperationContract]
		ServiceReturn<bool> ToggleAutoRenew(string licenseKey);

		[OperationContract]
		ServiceReturn SetSubscriptionLicenseAsDefault(string licenseKey);

		[OperationContract]
		ServiceReturn<LicensingUrls> GetLicensingUrls();

		#endregion

		#region Per-VM

		/// <summary>
		/// Takes a license id string and returns both the details and the failure reason as out
		/// values.
		/// </summary>
		[OperationContract]
		ServiceReturn GetLicenseDetailsForVirtualMachine(string virtualMachineLicenseId, out LicenseDetails licenseDetailsResult, out CannotUseLicenseKeyReason failureReason);

		/// <summary>
		/// Assigns one licenseKey across lists of virtual machines and hosts in a single call.
		/// </summary>
		[OperationContract]
		ServiceReturn AssignLicenseKeyToVirtualMachines(List<VirtualMachineDetailsForLicenseAssignment> virtualMachinesForAssigning, List<HostDetailsForLicenseAssignment> hostsForAssing, string licenseKey);

		/// <summary>
		/// Single-VM counterpart of AssignLicenseKeyToVirtualMachines, taking one VM and one host
		/// instead of lists.
		/// </summary>
		[OperationContract]
		ServiceReturn UnassignLicenseKeyFromVirtualMachines(VirtualMachineDetailsForLicenseAssignment virtualMachineDetails, HostDetailsForLicenseAssignment hostDetails, string licenseKey);

		[OperationContract]
		ServiceReturn<Lannoto.Contracts.Dto.NewSubscriptionLicenseDetailsBrief> GetNewSubscriptionLicense();

		[OperationContract]
		ServiceReturn StartNewSubscriptionLicenseCheck();
		
		[OperationContract]
		ServiceReturn RemoveSubscriptionLicenseAsDefault(string licenseKey);
		#endregion
	}
}
