/*
 * Parameters for a data verification run: a selector, a verification mode, Remote and ManualAbort
 * flags, and a root folder name.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// There is no RenderTo override, so only the base Type and MaxDurationTimestamp keys are
    /// rendered for this operation.
    /// </summary>
    [DataContract]
    public class DataVerificationParameters : BaseOperationParameters
    {
        [DataMember]
        public DataVerificationSelector DataVerificationSelector;

        [DataMember]
        public bool Remote;

        [DataMember]
        public DataVerificationMode DataVerificationType;

        [DataMember]
        public bool ManualAbort;

        /// <summary>
        /// Specifying root folder: VmBackups, DonotDelete or DataIntegrity
        /// </summary>
        [DataMember]
        public string RootFolderName { get; set; }
    }
}
