using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.UI.Service.Interface.Dto {
    /// <summary>
    /// Carries one provider account's identity and link state to the console; status fields are
    /// ints rather than enums so an unrecognised value still deserialises.
    /// </summary>
    [DataContract]
    public class MspStatusBrief {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string DefaultContactEmail { get; set; }

        /// <summary>
        /// Kept as int so a value this side does not know maps to unknown instead of failing the
        /// whole message.
        /// </summary>
        [DataMember]
        public int ConnectionStatus { get; set; } // int to allow for early version of CMC to map to NUnknown

        [DataMember]
        public int DisconnectedReason { get; set; } // int to allow for early version of CMC to map to NUnknown

        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string CustomerId { get; set; }
    }

    /// <summary>
    /// Result of testing a provider account connection; Children holds key/value pairs, presumably
    /// id and name, of accounts beneath it.
    /// </summary>
    [DataContract]
    public class MspTestConnectionBrief {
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
        public int ConnectionStatus { get; set; } // int to allow for early version of CMC to map to NUnknown

        [DataMember]
        public int DisconnectedReason { get; set; } // int to allow for early version of CMC to map to NUnknown

        /// <summary>
        /// Set when the account has no child accounts, so an empty or null Children list is not the
        /// only signal.
        /// </summary>
        [DataMember]
        public bool NoChildren { get; set; }

        [DataMember]
        public List<KeyValuePair<string, string>> Children { get; set; }
    }
}
