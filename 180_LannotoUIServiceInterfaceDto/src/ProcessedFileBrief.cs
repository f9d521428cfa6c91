/*
 * Reports one processed file: its path, an error message, a status code and a progress value.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ProcessedFileBrief
    {
        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Status is an int code and Progress is a separate number; both start at zero.
        /// </summary>
        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public int Progress { get; set; }
    }
}
