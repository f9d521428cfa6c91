/*
 * Service contract for the agent core service, with IClientCallbackAgent as its duplex callback,
 * so a client must supply a callback instance when it connects. Most operations wrap their result
 * in ServiceReturnResult.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api.Epm;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using System;
using System.ServiceModel;

namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
    [ServiceContract(CallbackContract = typeof(IClientCallbackAgent))]
    public interface ICoreServiceAgent
    {
        [OperationContract]
        ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials);

        [OperationContract]
        ServiceReturnResult<string> GetMachineName();

        [OperationContract]
        ServiceReturnResult<string> RetrieveProductVersion();

        /// <summary>
        /// Returns void with no result wrapper, unlike every other operation here.
        /// </summary>
        [OperationContract]
        void SubscribeToCallback();

        [OperationContract]
        ServiceReturnResult<OperationHistory> GetLastSuccessfulBackup();

        [OperationContract]
        ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo();

        [OperationContract]
        ServiceReturnResult<bool> IsLocalAddress(string address);

        [OperationContract]
        ServiceReturnResult<bool> IsEndpointApproved();

        /// <summary>
        /// The nullable DateTime means callers must handle a result that has no time.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<DateTime?> GetNextBackupTime();

        /// <summary>
        /// async is allowed as a parameter name because it is only a contextual keyword in C#.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<FailureReason> ReconnectToManager(bool async);

        [OperationContract]
        ServiceReturnResult<EpmConnectionState> GetEpmConnectionState();

        [OperationContract]
        ServiceReturnResult<EndpointManagerMspSettings> GetCachedMspDetails();

        [OperationContract]
        ServiceReturnResult<TestEpmConnResult> TestEpmConnection(string accessKey, string endpointManagerAddress);

        [OperationContract]
        ServiceReturnResult<bool> SetConnectionSettings(EpmConnSettingsBrief epmSettings);

        /// <summary>
        /// These four setters return the non-generic ServiceReturnResult, which carries no value.
        /// </summary>
        [OperationContract]
        ServiceReturnResult SetEndpointManagerAddress(string managerAddress);

        [OperationContract]
        ServiceReturnResult SetGroupLabel(string groupLabel);

        [OperationContract]
        ServiceReturnResult SetBackupPolicy(string backupPolicy);

        [OperationContract]
        ServiceReturnResult ClearConfig();

        /// <summary>
        /// Takes a directory alongside the details, unlike IAgentCallback.GenerateErrorReport,
        /// which takes the details alone.
        /// </summary>
        [OperationContract]
        ServiceReturnResult GenerateErrorReport(ErrorReportDetails errorReportDetails, string directory);
    }
}
