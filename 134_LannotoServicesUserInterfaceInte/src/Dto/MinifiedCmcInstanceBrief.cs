/*
 * Gives a serializable instance summary with label, version and connection details, usable
 * wherever ICmcInstance is expected.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class MinifiedCmcInstanceBrief : ICmcInstance
    {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Serialized as a nested contract and null when unset.
        /// </summary>
        [DataMember]
        public CmcConnectionBrief ConnectionDetails { get; set; }

    }
}
