/*
 * Serializable bundle of product settings sent as one data contract: log path, brand manager,
 * language, agent machine name, connection, live chat, a CDP VM count, a CMC monitoring flag and
 * profile migration support.
 */
namespace Lannoto.Contracts.Dto
{
    using Lannoto.Contracts.Data.ProfileMigration;
    using System.Runtime.Serialization;

    [DataContract]
    public class ProductPrereqBrief
    {
        [DataMember]
        public string PathToLogs { get; set; }

        [DataMember]
        public ProductBrandManagerBrief ProductBrandManager { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public string AgentMachineName { get; set; }

        [DataMember]
        public ConnectionBrief Connection { get; set; }

        [DataMember]
        public LiveChatBrief LiveChatInfo { get; set; }

        [DataMember]
        public int NumberOfVmsWithCdp { get; set; }

        [DataMember]
        public bool EnableCmcMonitoring { get; set; }

        [DataMember]
        public ProfileMigrationSupport ProfileMigration { get; set; }

        /// <summary>
        /// Gives new instances language "en" and fresh empty brand manager, connection and profile
        /// migration objects, while PathToLogs, AgentMachineName and LiveChatInfo stay null.
        /// DataContractSerializer does not run constructors, so these defaults apply only to
        /// objects made with new.
        /// </summary>
        public ProductPrereqBrief()
        {
            this.Language = "en";
            this.ProductBrandManager = new ProductBrandManagerBrief();
            this.Connection = new ConnectionBrief();
            this.NumberOfVmsWithCdp = 0;
            this.EnableCmcMonitoring = false;
            this.ProfileMigration = new ProfileMigrationSupport();
        }
    }
}
