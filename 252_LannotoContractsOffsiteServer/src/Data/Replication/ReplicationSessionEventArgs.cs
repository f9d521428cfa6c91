/*
 * Event data describing a replication session for a job. Two constructors fill different fields:
 * one records the customer, backup location, open mode, OS type and start time; the other records
 * the version, milestone flag, session status, attachment state and an error. Fields the chosen
 * constructor does not set keep their defaults, so readers must know which form raised the event.
 */
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using System;

namespace Lannoto.Contracts.OffsiteServer.Data.Replication
{
    public class ReplicationSessionEventArgs : EventArgs
    {
        public readonly Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob SlimJob;
        public readonly Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation BackupLocation;
        public readonly ReplicationOpenMode ReplicationOpenMode;
        public readonly Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType HostOperatingSystemType;
        public readonly DateTime? Version;
        public readonly ReplicationSessionStatus ReplicationSessionStatus;
        public readonly bool IsMilestone;
        /// <summary>
        /// The only field that is not readonly, so it can be set after construction.
        /// </summary>
        public Exception ErrorException;
        public readonly DateTime OperationStartTime;
        public readonly string CustomerId;
        public readonly string CustomerAccountName;
        public readonly bool IsVmAttached;
        /// <summary>
        /// Session-opening form: Version, IsMilestone, ReplicationSessionStatus, IsVmAttached and
        /// ErrorException stay at their defaults.
        /// </summary>
        public ReplicationSessionEventArgs(
            Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob slimJob,
            string CustomerAccountName,
            string customerId,
            Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation,
            ReplicationOpenMode openMode,
            Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOsType, 
            DateTime operationStartTime)
        {
            // Rejects a null job or backup location; the customer id and name may be null.
            if (slimJob == null) throw new ArgumentNullException("slimJob");
            if (backupLocation == null) throw new ArgumentNullException("backupLocation");
            SlimJob = slimJob;
            this.CustomerAccountName = CustomerAccountName;
            CustomerId = customerId;
            BackupLocation = backupLocation;
            ReplicationOpenMode = openMode;
            HostOperatingSystemType = hostOsType;
            OperationStartTime = operationStartTime;
        }

        /// <summary>
        /// Status form: BackupLocation, CustomerId and CustomerAccountName stay null, and the error
        /// may be null.
        /// </summary>
        public ReplicationSessionEventArgs(Vmb.SharedContracts.Data.Jobs.SlimJob slimJob,            
            DateTime? version, ReplicationOpenMode openMode, bool isMilestone,
            Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOsType, 
            ReplicationSessionStatus sessionStatus, 
            DateTime operationStartTime,
            bool isVmAttached,
            Exception error)
        {
            // Only the job is required here; a null version or error is kept as given.
            if (slimJob == null) throw new ArgumentNullException("slimJob");          
            SlimJob = slimJob;
            Version = version;
            ReplicationOpenMode = openMode;
            IsMilestone = isMilestone;
            HostOperatingSystemType = hostOsType;
            ReplicationSessionStatus = sessionStatus;
            OperationStartTime = operationStartTime;
            IsVmAttached = isVmAttached;
            ErrorException = error;
        }
    }
}
