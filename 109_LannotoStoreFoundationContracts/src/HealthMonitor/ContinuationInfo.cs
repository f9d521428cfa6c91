/*
 * Groups continuation records for several PPFs in one serializable dictionary keyed by an int, and
 * renders that dictionary for tracing.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Foundation.Contracts.HealthMonitor
{
    [DataContract]
    public class ContinuationInfo : IRenderableAsProperties
    {
        /// <summary>
        /// The private setter lets the serializer fill the property, while other code can only
        /// change the dictionary's contents.
        /// </summary>
        [DataMember]
        public Dictionary<int, PPFContinuationInfo> AllPPFContinuationInfo { get; private set; } =
            new Dictionary<int, PPFContinuationInfo>();

        public void RenderTo(IDictionary<string, object> props)
        {
            // Renders the dictionary reference itself, not a copy.
            props[nameof(AllPPFContinuationInfo)] = AllPPFContinuationInfo;
        }
    }
}
