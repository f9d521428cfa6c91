/*
 * Records a closed session as its token and an address, both plain strings that stay null until
 * set.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class ClosedSession
    {
        #region Members
        [DataMember]
        public string SessionToken { get; set; }
        [DataMember]
        public string Address { get; set; }
        #endregion
    }
}
