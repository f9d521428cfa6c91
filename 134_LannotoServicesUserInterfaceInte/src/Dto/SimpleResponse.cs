/*
 * A general result envelope with a success flag and a string payload in Data. It also carries a
 * numeric result code, error details split into code, header, message, display type and severity,
 * and an optional action given by Operation and Action.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SimpleResponse
    {
        [DataMember]
        public bool Success
        {
            get;
            set;
        }

        [DataMember]
        public string Data
        {
            get;
            set;
        }

        /// <summary>
        /// This code and the two error ints are plain integers that default to 0, so their meaning
        /// is set by whoever reads them, not by this class.
        /// </summary>
        [DataMember]
        public int ReturnResultCode
        {
            get;
            set;
        }

        [DataMember]
        public string ErrorCode
        {
            get;
            set;
        }

        [DataMember]
        public string ErrorHeader
        {
            get;
            set;
        }

        [DataMember]
        public string ErrorMessage
        {
            get;
            set;
        }

        [DataMember]
        public int ErrorDisplayType
        {
            get;
            set;
        }

        [DataMember]
        public int ErrorMessageSeverity
        {
            get;
            set;
        }

        /// <summary>
        /// HasAction is a separate flag, and this class does not check it against whether Operation
        /// and Action are set.
        /// </summary>
        [DataMember]
        public bool HasAction
        {
            get;
            set;
        }

        [DataMember]
        public string Operation
        {
            get;
            set;
        }

        [DataMember]
        public string Action
        {
            get;
            set;
        }
    }
}
