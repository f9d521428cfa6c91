/*
 * Carries the inputs for analyzing one PPF: monitor info, verification mode and a BlackBlockMax
 * limit. These are serialized by data contract, while the cancellation token stays local because
 * it has no DataMember attribute. RenderTo exposes the serialized values as trace properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.HealthMonitor;

namespace Lannoto.Store.Foundation.Contracts
{
    [DataContract]
    public class AnalyzePpfParameters : IRenderableAsProperties
    {
        [DataMember]
        public PPFMonitorInfo PPFMonitorInfo { get; set; }

        /// <summary>
        /// Derived from PPFMonitorInfo and left out of serialization; reading it throws
        /// NullReferenceException while PPFMonitorInfo is unset.
        /// </summary>
        [IgnoreDataMember]
        public int PPFId => PPFMonitorInfo.PPFId;

        [DataMember]
        public DataVerificationMode Mode { get; set; }

        [DataMember]
        public int BlackBlockMax { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public void RenderTo(IDictionary<string, object> props)
        {
            // Dictionary Add throws if a key already exists, so props must not already hold these
            // names.
            props.Add(nameof(PPFMonitorInfo), PPFMonitorInfo);
            props.Add(nameof(Mode), Mode);
            props.Add(nameof(BlackBlockMax), BlackBlockMax);
        }
    }
}
