/*
 * Serializable base for notification servers: id, description, type and credential reference. The
 * KnownType attributes let the email and event-log subclasses pass through a
 * NotificationServer-typed member.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    [KnownType(typeof(EmailNotificationServer))]
    [KnownType(typeof(EventLogNotificationServer))]
    public class NotificationServer : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public NotificationServerType NotificationServerType { get; set; }

        [DataMember]
        public string CredentialFk { get; set; }

        /// <summary>
        /// Protected so only subclasses build instances in code; each sets NotificationServerType
        /// in its own constructor.
        /// </summary>
        protected NotificationServer()
        {
        }
    }
}
