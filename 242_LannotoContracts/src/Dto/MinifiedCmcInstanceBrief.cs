/*
 * Carries only a label, version and connection details for an instance, implementing ICmcInstance
 * so it can be used where that interface is expected.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class MinifiedCmcInstanceBrief : ICmcInstance
    {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public CmcConnectionBrief ConnectionDetails { get; set; }
    }
}
