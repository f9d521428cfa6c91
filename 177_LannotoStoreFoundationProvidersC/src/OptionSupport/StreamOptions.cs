/*
 * Options for buffered streams with a single buffer size, set to 2 * 1024 * 1024 = 2,097,152 bytes
 * in Initialize and required by Validate, after the base checks, to be greater than zero.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Foundation.Providers.Common.OptionSupport
{
    /// <summary>
    /// Serialization of ranges using BaseOptions.OptionsValidator is not supported
    /// Guideline: https://msdn.microsoft.com/en-us/library/ms733043%28v=vs.110%29.aspx
    /// </summary>
    [DataContract]
    public class StreamOptions : BaseOptions, IStreamOptions
    {
        [DataMember]
        public int BufferedStreamBufferSize { get; set; }

        /// <see cref="BaseOptions.Initialize"/>
        protected override void Initialize()
        {
            base.Initialize();

            BufferedStreamBufferSize = 2 * 1024 * 1024;
        }

        /// <see cref="BaseOptions.Validate"/>
        protected override void Validate()
        {
            base.Validate();

            // Only a lower bound is enforced, so any positive size is accepted.
            CheckGreaterThan(BufferedStreamBufferSize, 0, $"{nameof(BufferedStreamBufferSize)}");
        }
    }
}
