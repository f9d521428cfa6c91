// ReSharper disable once CheckNamespace

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Contracts.Data.Messages
{
    /// <summary>
    /// Holds a single error code with its parameters and info type, alongside the id, time,
    /// severity and operation. Unlike ErrorMessage, it has no item list and no VM, host or job
    /// context.
    /// </summary>
    [DataContract]
    public class ErrorMessageBrief : IRenderableAsProperties
    {
        [DataMember]
        public string ErrorMessageId { get; set; }

        [DataMember]
        public DateTime ErrorTime { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public List<string> ErrorParameters { get; set; }

        [DataMember]
        public string ErrorInfoType { get; set; }

        [DataMember]
        public ErrorMessageSeverity Severity { get; set; }

        [DataMember]
        public ErrorMessageOperationType OperationType { get; set; }

        /// <summary>
        /// Each property is written under its own name, replacing any existing key. ErrorParameters
        /// goes in as the list reference.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["ErrorInfoType"] = ErrorInfoType;
            props["ErrorMessageId"] = ErrorMessageId;
            props["ErrorTime"] = ErrorTime;
            props["ErrorCode"] = ErrorCode;
            props["ErrorParameters"] = ErrorParameters;
            props["Severity"] = Severity;
            props["OperationType"] = OperationType;
        }
    }
}
