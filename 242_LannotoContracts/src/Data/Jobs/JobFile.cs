/*
 * Serializable record of one file in a job: an ID, source and destination paths and an ActionCode,
 * which the constructor sets to Unknown.
 */
namespace Lannoto.Contracts.Data.Jobs {
    using DataBehaviors;
    using System.Runtime.Serialization;

    [DataContract]
    public class JobFile : IIdentifiable {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string SourceFilePath { get; set; }
        [DataMember]
        public string DestinationFilePath { get; set; }
        [DataMember]
        public ActionCode ActionCode { get; set; }
        public JobFile() {
            ActionCode = ActionCode.Unknown;
        }
    }

}
