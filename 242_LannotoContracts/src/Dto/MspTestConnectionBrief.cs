/*
 * Returns the outcome of a connection test: whether the account is a customer or an MSP account,
 * names and ids, int status and disconnect codes, and child entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Contains minimal info about the msp configuration state of an instance.
    /// </summary>
    [DataContract]
    public class MspTestConnectionBrief
    {
        #region [-- Properties --]
        [DataMember]
        public bool IsCustomer { get; set; }

        [DataMember]
        public bool IsMspAccount { get; set; }

        [DataMember]
        public string MspName { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public int ConnectionStatus { get; set; }

        [DataMember]
        public int DisconnectedReason { get; set; }

        /// <summary>
        /// Set separately from Children, so this flag and the list are kept in agreement only by
        /// the sender.
        /// </summary>
        [DataMember]
        public bool NoChildren { get; set; }

        /// <summary>
        /// Each child is a key/value string pair; a list of pairs rather than a dictionary keeps
        /// order and allows repeated keys.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, string>> Children { get; set; }
        #endregion
    }
}
