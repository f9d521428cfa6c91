/*
 * Declares the socket client contracts. A base interface connects, disconnects, writes objects and
 * broadcasts activities. A BaaS client adds events that each hand subscribers an
 * InstructionContext plus the instruction's payload. Connect receives the instruction verification
 * provider together with the handshake and connection details, so verification is supplied per
 * connection.
 */
using System;
using WelleRix.Contracts.Dto.BaasApi;
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Data.Socket;
using WelleRix.Sdk.Contracts.Data.Socket.Transmission;
using WelleRix.Sdk.Contracts.Data.SocketResponses.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Activity;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using WelleRix.Contracts.Dto.PublicApi.OffsiteServer;

namespace WelleRix.Sdk.Contracts.Interfaces.Socket
{
    public interface IBaasSocketClient : ISocketClient
    {
        #region Management

        event Action<InstructionContext, BackupLocationBrief> OnVerifyBackupLocation;

        event Action<InstructionContext, ListDirectoryInfo> OnGetDirectoryList;

        event Action<InstructionContext> OnGetDriveList;

        event Action<InstructionContext, CreateFolderInfo> OnCreateNewFolder;

        event Action<InstructionContext, bool> OnActiveModeUpdate;

        event Action<InstructionContext> OnClearMspData;

        event Action<InstructionContext> OnPushUpdate;

        #endregion Management

        #region Baas

        /// <summary>
        /// Adding an account delivers an UnsafeBaasAccount, whereas OnUpdateAccount delivers a
        /// BaasAccount.
        /// </summary>
        event Action<InstructionContext, UnsafeBaasAccount> OnAddAccount;

        event Action<InstructionContext, BaasAccount> OnUpdateAccount;

        event Action<InstructionContext, BackupLocationBrief> OnUpdateAccountBackupLocation;

        /// <summary>
        /// Deletion passes only a single string after the context.
        /// </summary>
        event Action<InstructionContext, string> OnDeleteAccount;

        event Action<InstructionContext, AccountAccessInfo> OnSetAccountAccess;

        event Action<InstructionContext, AccountForwardPassword> OnForwardPassword;

        event Action<InstructionContext, string> OnRegenerateAccountPassword;

        /// <summary>
        /// Backup location requests carry a list of strings, so several can arrive in one
        /// instruction.
        /// </summary>
        event Action<InstructionContext, List<string>> OnRequestAccountBackupLocation;

        #endregion Baas

        #region OffsiteServer

        event Action<InstructionContext> OnGetAllOffsiteServerAccounts;

        /// <summary>
        /// Two unnamed string arguments follow the context.
        /// </summary>
        event Action<InstructionContext, string, string> OnVerifyOffsiteServerAccountPassword;

        event Action<InstructionContext, UnsafeOffsiteServerAccount> OnSwitchUnmanagedOffsiteServerAccountToManaged;

        #endregion OffsiteServer
    }

    /// <summary>
    /// OnConnect and OnDisconnect carry no arguments. OnInstructionReceived passes an
    /// InstructionBrief, the same type that the verification provider given to Connect is
    /// parameterized with.
    /// </summary>
    public interface IBaseSocketClient
    {
        public event Action OnConnect;

        public event Action OnDisconnect;

        event Action<InstructionBrief> OnInstructionReceived;

        public CloudReturnResult Connect(HandshakeTransmissionDetails handshakeTransmissionDetails, SocketConnectionDetails socketConnectionDetails, IInstructionVerificationProvider<InstructionBrief> instructionVerificationProvider);
        /// <summary>
        /// Generic over the object written, with no constraint on T.
        /// </summary>
        public void WriteToSslStream<T>(T objectToWrite);

        /// <summary>
        /// The type T binds the activity to the IActivityProvider&lt;T&gt; passed with it, so the
        /// provider must match the activity's type.
        /// </summary>
        public void BroadcastActivity<T>(T activity, ActivityTransmissionDetails activityTransmissionDetails, IActivityProvider<T> activityProvider);

        public void Disconnect();
    }
}
