namespace Lannoto.Contracts.Data.Callbacks
{
    using System.Runtime.Serialization;
    using Lannoto.Contracts.Data.InstantBoot;
    using Lannoto.Contracts.Data.Installers;
    using Lannoto.Contracts.Data.ErrorReport;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Data.MspClient;
    using Lannoto.Contracts.Data.ReplicationSummary;
    using Lannoto.Contracts.Data.Updates;
    using Lannoto.Contracts.Dto;
    using Lannoto.Vmb.SharedContracts.Data.Licensing;
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.BackupAgents;

    /// <summary>
    ///     Wrapper for arguments to callbacks
    /// </summary>
    [DataContract]
    [KnownType(typeof(List<ErrorMessage>))]
    [KnownType(typeof(List<InstallProgressSerializable>))]
    [KnownType(typeof(List<InstallCompletedSerializable>))]
    [KnownType(typeof(List<JobReadyCallback>))]
    [KnownType(typeof(CheckForUpdateDetails))]
    [KnownType(typeof(LicenseDetails))]
    [KnownType(typeof(ReportCompletedSerializable))]
    [KnownType(typeof(List<VssAgentInstallCompletedSerializable>))]
    [KnownType(typeof(MspAgentConflict))]
    [KnownType(typeof(InstantBootCallReadySerializable))]
    [KnownType(typeof(InstantBootStatusesReadySerializable))]
    [KnownType(typeof(InstantBootShutdownCallback))]
    [KnownType(typeof(BackupAgentConnectionStatusCallback))]
    [KnownType(typeof(List<ReplicationBootStatus>))]
    [KnownType(typeof(List<Lannoto.Contracts.Data.Licensing.SmaStatusDetails>))]
    [KnownType(typeof(List<ResetParametersBrief>))]
    public class CallbackArgument
    {
        /// <summary>
        ///     The argument for the callback function
        /// </summary>
        [DataMember]
        public object Argument { get; set; }

        /// <summary>
        ///     The type of callback for the object.  Needed to find the object on the client side.
        /// </summary>
        [DataMember]
        public CallbackArgumentType CallbackType { get; set; }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="callbackType">The callback type of the argument</param>
        /// <param name="argument">The argument for the callback function</param>
        public CallbackArgument(CallbackArgumentType callbackType, object argument)
        {
            // CallbackType tells the receiver which type to cast Argument to, so the pair must
            // stay consistent.
            this.CallbackType = callbackType;
            this.Argument = argument;
        }
    }
}
