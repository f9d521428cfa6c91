/*
 * Serializable detail line of an error notification: the error text, optional solution text and
 * knowledge base link, and display and support flags. Each Has flag is set separately and is not
 * derived from its string.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ErrorNotificationItemBrief
    {
        [DataMember]
        public bool Show { get; set; }
        [DataMember]
        public bool TechnicalSupport { get; set; }
        [DataMember]
        public bool HasKnowledgebaseUrl { get; set; }
        [DataMember]
        public string KnowledgebaseUrl { get; set; }
        [DataMember]
        public bool HasSolution { get; set; }
        [DataMember]
        public string SolutionText { get; set; }
        [DataMember]
        public string ErrorText { get; set; }
        [DataMember]
        public bool SystemError { get; set; }
    }
}
