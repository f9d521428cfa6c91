/*
 * Wraps a single version string in a serializable data contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class CmcVersionDetailsBrief
    {
        [DataMember]
        public string Version { get; set; }
    }
}
