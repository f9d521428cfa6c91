using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Settings for restore behaviour when data is corrupted or a restore fails.
    /// </summary>
    [DataContract]
    public class RestoreControllerOptions : BaseOptions, IRestoreControllerOptions
    {
        [DataMember]
        public int MaximumCorruptedBlocks
        {
            get;
            set;
        }

        [DataMember]
        public bool KeepDataOnFailedRestore
        {
            get;
            set;
        }

        [DataMember]
        public bool GenerateNewVhdIdentifier
        {
            get;
            set;
        }

        /// <summary>
        /// Initialize method for options. Here it is possible to set all default
        /// values via code.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            // Validate only requires a value of 0 or more, so 0 is accepted.
            this.MaximumCorruptedBlocks = 256;
            this.KeepDataOnFailedRestore = false;
            this.GenerateNewVhdIdentifier = false;
        }

        /// <summary>
        /// validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            // 0 is allowed. Negative values are rejected.
            this.CheckGreaterThanOrEqual(this.MaximumCorruptedBlocks, 0, nameof(this.MaximumCorruptedBlocks));
        }
    }
}
