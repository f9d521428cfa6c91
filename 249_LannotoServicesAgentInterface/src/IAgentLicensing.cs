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
    /// WCF contract for licence work on hosts, virtual machines and the licence store. Every
    /// operation except none takes a session token first, and results travel in a ServiceReturn,
    /// with extra values in out parameters.
    /// </summary>
    [ServiceContract]
	public interface IAgentLicensing
	{
		[OperationContract]
		ServiceReturn GenerateAndAssignTrialKey(string sessionToken, HostBase host, out LicenseDetails licenseDetails);

		/// <summary>
		/// Each tuple pairs a host with its failure reason and its details, so callers can show why
		/// a key cannot be used without a second call per host.
		/// </summary>
		[OperationContract]
		ServiceReturn<List<(HostBase host, CannotUseLicenseKeyReason failureReason, LicenseDetails licenseDetails)>> GetLicenseDetailsForHosts(string sessionToken, bool verifyKey);

		/// <summary>
		/// Failure reasons come back through an out parameter rather than the ServiceReturn, so
		/// callers must read both to know why a key was refused.
		/// </summary>
		[OperationContract]
		ServiceReturn GetLicenseDetailsForHost(string sessionToken, HostBase host, bool verifyKey, out LicenseDetails licenseDetails, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn<List<LicenseDetails>> GetLicenseDetailsForAllHost(string sessionToken, bool verifyKey);

		[OperationContract]
		ServiceReturn AssignLicenseKeyToHost(string sessionToken, HostBase host, string signedLicenseKey, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn UnassignLicenseKeyFromHost(string sessionToken, HostBase host);

		[OperationContract]
		ServiceReturn<CheckForUpdateDetails> CheckForUpdate(string sessionToken, bool manualCheck);

		[OperationContract]
		ServiceReturn NotifyHostPushed(string sessionToken, List<Host> hosts);

		/// <summary>
		/// Both the outcome and the result object are returned, so callers check the ServiceReturn
		/// before trusting licenseResult.
		/// </summary>
		[OperationContract]
		ServiceReturn SafeSmaExpiryCheck(string sessionToken, List<SmaLicenseApBrief> licensing, out SmaLicenseCheckResultApBrief licenseResult);

		[OperationContract]
		ServiceReturn<List<LicenseAssignments>> GetLicensesAssignments(string sessionToken);

		#region Perpetual

		[OperationContract]
		ServiceReturn<List<LicenseDetails>> GetLicenses(string sessionToken, bool validate);

		[OperationContract]
		ServiceReturn<LicenseDetails> GetLicenseDetailsForLicenseKey(string sessionToken, string licenseKey, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn AddPerpetualLicense(string sessionToken, string signedLicenseKey, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn AddSubscriptionLicense(string sessionToken, SubscriptionLicenseDetails subscriptionLicenseDetails, out CannotUseLicenseKeyReason failureReason);

		[OperationContract]
		ServiceReturn RemoveLicense(string sessionToken, string licenseKey);

		#endregion

		#region Subscription

		[OperationContract]
		ServiceReturn ResetSubscriptionLicenseUsage(string sessionToken, string licenseKey);

		/// <summary>
		/// The returned bool carries the auto-renew state after the toggle.
		/// </summary>
		[OperationContract]
		ServiceReturn<bool> ToggleAutoRenew(string sessionToken, string licenseKey);

		[OperationContract]
		ServiceReturn SetSubscriptionLicenseAsDefault(string sessionToken, string licenseKey);

		[OperationContract]
		ServiceReturn<LicensingUrls> GetLicensingUrls(string sessionToken);

		#endregion

		#region Per-VM

		[OperationContract]
		ServiceReturn GetLicenseDetailsForVirtualMachine(string sessionToken, string virtualMachineLicenseId, out LicenseDetails licenseDetailsResult, out CannotUseLicenseKeyReason failureReason);

		/// <summary>
		/// Virtual machines and their hosts are passed as two separate lists for one licence key.
		/// </summary>
		[OperationContract]
		ServiceReturn AssignLicenseKeyToVirtualMachines(string sessionToken, List<VirtualMachineDetailsForLicenseAssignment> virtualMachinesForAssigning, List<HostDetailsForLicenseAssignment> hostsForAssing, string licenseKey);

		[OperationContract]
		ServiceReturn UnassignLicenseKeyFromVirtualMachines(string sessionToken, VirtualMachineDetailsForLicenseAssignment virtualMachineDetails, HostDetailsForLicenseAssignment hostDetails, string licenseKey);

		[OperationContract]
		ServiceReturn<NewSubscriptionLicenseDetailsBrief> GetNewSubscriptionLicense(string sessionToken);

		[OperationContract]
		ServiceReturn StartNewSubscriptionLicenseCheck(string sessionToken);
		
		[OperationContract]
		ServiceReturn RemoveSubscriptionLicenseAsDefault(string sessionToken, string licenseKey);
		#endregion
	}
}
