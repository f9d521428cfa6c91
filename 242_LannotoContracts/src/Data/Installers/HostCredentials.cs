/*
 * Carries one host's identifier, address, domain, user name and password as a plain data contract.
 */
namespace Lannoto.Contracts.Data.Installers
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// With both attributes, the type works with DataContractSerializer and with formatters that
    /// need Serializable.
    /// </summary>
    [DataContract]
    [Serializable]
	public class HostCredentials
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
		public string HostAddress { get; set; }

        [DataMember]
		public string Domain { get; set; }

        [DataMember]
		public string Username { get; set; }

        [DataMember]
		public string Password { get; set; }
    }
}
