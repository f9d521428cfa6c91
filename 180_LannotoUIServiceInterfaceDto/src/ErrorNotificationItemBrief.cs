/*
 * Describes one detail line of an error notification. The knowledge base link and the solution
 * text each have a separate Has flag, and this class does not keep that flag in step with its
 * string.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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
