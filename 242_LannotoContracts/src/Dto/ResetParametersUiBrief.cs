/*
 * Adds a BackupLocationBrief to the reset parameters. An instance can be built empty or by copying
 * an existing ResetParametersBrief.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ResetParametersUiBrief : ResetParametersBrief
    {
        [DataMember]
        public BackupLocationBrief ResetLocation { get; set; }

        public ResetParametersUiBrief()
        {
        }

        /// <summary>
        /// Copies all ten inherited members one by one and leaves ResetLocation null for the caller
        /// to fill. A null baseBrief throws NullReferenceException. Any member added to
        /// ResetParametersBrief must also be added here, or it will not be copied.
        /// </summary>
        public ResetParametersUiBrief(ResetParametersBrief baseBrief)
        {
            this.VirtualMachineSystemId = baseBrief.VirtualMachineSystemId;
            this.VirtualMachineDbId = baseBrief.VirtualMachineDbId;
            this.HostId = baseBrief.HostId;
            this.HostType = baseBrief.HostType;
            this.ClusterId = baseBrief.ClusterId;
            this.VmName = baseBrief.VmName;
            this.HostName = baseBrief.HostName;
            this.ResetLocationBase = baseBrief.ResetLocationBase;
            this.ResetBackupReason = baseBrief.ResetBackupReason;
            this.IsPrimary = baseBrief.IsPrimary;
        }
    }
}
