/*
 * Generic serializable envelope that pairs a result code of type T with a result payload of type
 * U.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi
{
    [DataContract]
    public class OperationResult<T, U>
    {
        [DataMember]
        public T ResultCode { get; set; }
        [DataMember]
        public U ResultData { get; set; }
    }
}
