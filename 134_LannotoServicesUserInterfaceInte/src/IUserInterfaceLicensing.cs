/*
 * Exposes the licensing operations as a WCF web contract over HTTP with JSON. Reads use GET with
 * any arguments in the query string, and changes use POST with JSON bodies. Every operation
 * answers with a Dto.SimpleResponse, so a client parses one response shape whatever the call. An
 * operation with a single body argument and no BodyStyle takes that object as the whole body.
 * Those marked WrappedRequest expect a JSON object whose member names match the parameter names.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// As a ServiceContract, a member below is reachable over the wire only if it also carries
    /// OperationContract; WebGet or WebInvoke then fixes its HTTP verb and formats.
    /// </summary>
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceLicensing
    {
        /// <summary>
        /// With no BodyStyle the request is Bare, so the POST body is the HostBrief JSON object
        /// itself, not wrapped under a "hostBrief" member. Adding a second parameter here would
        /// also need WrappedRequest, because a Bare request allows only one body parameter.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse GetLicenseDetailsForHost(Dto.HostBrief hostBrief);

        /// <summary>
        /// Having no UriTemplate, this GET is reached at a URI named after the operation; with no
        /// parameters there is no request body for WrappedRequest to wrap.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetLicenses();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetLicensesAssignments();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse StartNewSubscriptionLicenseCheck();

        /// <summary>
        /// Two body parameters require WrappedRequest, so the body looks like
        /// {"hostBrief":{...},"signedLicenseKey":"..."}. Members are bound by parameter name, so
        /// renaming a parameter changes the wire format.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse AssignLicenseKeyToHost(Dto.HostBrief hostBrief, string signedLicenseKey);

        /// <summary>
        /// A single string is still wrapped, so the body is {"licenseKey":"..."} rather than a bare
        /// JSON string; the other single-key POSTs below follow the same rule under their own
        /// parameter names.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetLicenseDetailsForLicenseKey(string licenseKey);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse AddPerpetualLicense(string signedLicenseKey);

        /// <summary>
        /// Wrapped, so the brief arrives under a "subscriptionLicenseDetailsBrief" member, unlike
        /// the bare HostBrief bodies of GetLicenseDetailsForHost and UnassignLicenseKeyFromHost.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse AddSubscriptionLicense(Dto.SubscriptionLicenseDetailsBrief subscriptionLicenseDetailsBrief);

        /// <summary>
        /// Bare like GetLicenseDetailsForHost: the body is the HostBrief itself, so wrapping it
        /// under "hostBrief", as AssignLicenseKeyToHost requires, would not be read as intended.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse UnassignLicenseKeyFromHost(Dto.HostBrief hostBrief);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetLicenseOverview();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse GetExpiredSmaLicense();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse GetSmaStatus();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse RemoveLicense(string licenseKey);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse ResetSubscriptionLicenseUsage(string licenseKey);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse ToggleAutoRenew(string licenseKey);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse SetSubscriptionLicenseAsDefault(string licenseKey);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse GetLicensingUrls();

        /// <summary>
        /// The brief is a Contracts.Data.Licensing type rather than a Dto; it and licenseKey arrive
        /// as the members "assignLicenseKeyToVirtualMachinesBrief" and "licenseKey" of one wrapped
        /// body.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse AssignLicenseKeyToVirtualMachines(Contracts.Data.Licensing.AssignLicenseKeyToVirtualMachinesBrief assignLicenseKeyToVirtualMachinesBrief, string licenseKey);

        /// <summary>
        /// The body has three members, "virtualMachineDetails", "hostDetails" and "licenseKey", and
        /// each binds only if its name matches the parameter name exactly.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse UnassignLicenseKeyFromVirtualMachines(Contracts.Data.Licensing.VirtualMachineDetailsForLicenseAssignment virtualMachineDetails, Contracts.Data.Licensing.HostDetailsForLicenseAssignment hostDetails, string licenseKey);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse RemoveSubscriptionLicenseAsDefault(string licenseKey);
    }
}
