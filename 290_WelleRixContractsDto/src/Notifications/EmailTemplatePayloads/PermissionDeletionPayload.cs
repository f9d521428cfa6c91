/*
 * Supplies an email template for a permission-deletion message with the recipient's first name,
 * the node's name and type, the images URL and a customer flag.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [DataContract]
    public class PermissionDeletionPayload
    {
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string NodeName { get; set; }
        /// <summary>
        /// NodeType is a raw int whose values are not defined here.
        /// </summary>
        [DataMember]
        public int NodeType { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
        [DataMember]
        public bool IsUnmanagedCustomer { get; set; }
    }
}
