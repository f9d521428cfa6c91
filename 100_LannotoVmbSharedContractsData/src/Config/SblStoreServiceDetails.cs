/*
 * Serializable address, port and installation id of a store service.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class SblStoreServiceDetails
    {
        [DataMember]
        public Guid InstallationId { get; set; }
        [DataMember]
        public string Address { get; set; }
        [DataMember]
        public int Port { get; set; }
        /// <summary>
        /// Only the installation id is required. Address stays null and Port stays 0 until they are
        /// set.
        /// </summary>
        public SblStoreServiceDetails(Guid installationId)
        {
            InstallationId = installationId;
        }
    }
}
