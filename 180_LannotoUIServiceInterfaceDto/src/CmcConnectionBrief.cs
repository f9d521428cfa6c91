/*
 * Holds the server address, port, and the credentials or session token used to reach a CMC server.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    [System.Serializable]
    public class CmcConnectionBrief
    {
        [DataMember]
        public int Type { get; set; }

        /// <summary>
        /// A public field rather than a property, with its default set by the initializer;
        /// DataContractSerializer skips initializers when deserializing, so a payload without this
        /// member leaves 0.
        /// </summary>
        [DataMember]
        public int ServerPort = 35710;

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public bool UseIntegratedWindowsSecurity { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string SessionToken { get; set; }
    }
}
