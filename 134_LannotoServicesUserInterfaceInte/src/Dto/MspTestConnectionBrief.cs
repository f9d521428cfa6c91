/*
 * Returns the result of an MSP connection test as a serializable contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class MspTestConnectionBrief
    {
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
        /// NoChildren is set separately from Children, and nothing keeps the flag and the list in
        /// agreement.
        /// </summary>
        [DataMember]
        public bool NoChildren { get; set; }

        /// <summary>
        /// A list of key/value pairs keeps its order and allows duplicate keys, unlike a
        /// dictionary.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, string>> Children { get; set; }
    }
}
