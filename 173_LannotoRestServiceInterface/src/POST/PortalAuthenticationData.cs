namespace Lannoto.RestService.Interface.POST
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the POST data needed to open a session with the RestService using Portal.
    /// </summary>
    [DataContract]
    public class PortalAuthenticationData
    {
        /// <summary>
        /// Gets or sets the EntityId of the host we are trying to connect to. This is the Lannoto Host Id or Lannoto Hypervisor Ref.
        /// </summary>
        /// <value>
        /// A string representing the monitored entity we wish to open a session with.
        /// </value>
        [DataMember]
        public string EntityId { get; set; }

        /// The Portal Key or username of the user which will use this call
        [DataMember]
        public string PortalKeyOrUsername { get; set; }

        /// The Portal Password of the user which will use this call
        [DataMember]
        public string PortalPassword { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether management is allowed on the session.
        /// </summary>
        /// <value>
        ///   <c>true</c> if management is allowed; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool AllowManagement { get; set; }
    }
}
