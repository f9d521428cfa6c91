/*
 * Serializable pair of an error text and the context string it belongs to, with no checks on
 * either.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ErrorDataBrief
    {
        [DataMember]
        public string ErrorData { get; set; }

        [DataMember]
        public string Context { get; set; }
    }
}
