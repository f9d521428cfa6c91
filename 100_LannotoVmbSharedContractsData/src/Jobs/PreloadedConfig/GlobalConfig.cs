/*
 * Holds one data-contract-serializable agent setting, a temp large-file path, and copies it into a
 * caller-supplied property dictionary.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public sealed class GlobalConfig : IRenderableAsProperties
    {
        [DataMember]
        public string AgentTempLargeFilePath { get; set; }

        public void RenderTo(IDictionary<string, object> props)
        {
            // The indexer set adds the key or replaces an existing entry, so repeated calls leave
            // a single entry.
            props[nameof(AgentTempLargeFilePath)] = AgentTempLargeFilePath;
        }
    }
}
