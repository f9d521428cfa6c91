using System;
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Common.Utils;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Timeouts and buffer size for block transfer.
    /// </summary>
    [DataContract]
    public class TubeControllerOptions : BaseOptions, ITubeControllerOptions
    {
        /// <summary>
        /// Timeout for a single block request of a vm
        /// </summary>
        [DataMember]
        public TimeSpan PerBlockTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Timeout for a whole backup from source to destination without
        /// newly accepting connections
        /// </summary>
        [DataMember]
        public TimeSpan GetBlockTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Timeout for single block requests
        /// </summary>
        [DataMember]
        public TimeSpan BlockTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Size of the block buffer.
        /// </summary>
        [DataMember]
        public int LoaderBlockBufferSize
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
            // All three timeouts default to 12 hours. Validate only requires each to be at least
            // one second and does not order them.
            this.PerBlockTimeout = TimeSpan.FromHours(12);
            this.GetBlockTimeout = TimeSpan.FromHours(12);
            this.BlockTimeout = TimeSpan.FromHours(12);
            // The count is validated only to be at least 1. Its unit is not defined here.
            this.LoaderBlockBufferSize = 128;
        }

        /// <summary>
        /// validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            this.CheckGreaterThanOrEqual(this.PerBlockTimeout, TimeSpan.FromSeconds(1), nameof(this.PerBlockTimeout));
            this.CheckGreaterThanOrEqual(this.GetBlockTimeout, TimeSpan.FromSeconds(1), nameof(this.GetBlockTimeout));
            this.CheckGreaterThanOrEqual(this.BlockTimeout, TimeSpan.FromSeconds(1), nameof(this.BlockTimeout));
            this.CheckGreaterThanOrEqual(this.LoaderBlockBufferSize, 1, nameof(this.LoaderBlockBufferSize));
        }
    }
}
