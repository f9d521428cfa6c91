/*
 * Abstract base for policy settings whose only duty is RenderTo. The KnownType entry lets a
 * serializer carry RetentionSettings where PolicySettings is declared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    [KnownType(typeof(RetentionSettings))]
    public abstract class PolicySettings : IRenderableAsProperties
    {
        #region Rendering

        public abstract void RenderTo(IDictionary<String, object> props);

        #endregion
    }
}
