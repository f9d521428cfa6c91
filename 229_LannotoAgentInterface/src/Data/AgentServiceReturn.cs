/*
 * Result returned by every agent operation in these contracts: ReturnResult gives the outcome,
 * ReturnMessage an optional ErrorMessage, and ReturnData with ReturnDataType an optional payload
 * and its type.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Agent.Interface.Data
{
    [DataContract]
    public class AgentServiceReturn
    {    
        [DataMember]
        public AgentServiceReturnResult ReturnResult { get; set; }

        [DataMember]
        public ErrorMessage ReturnMessage { get; set; }

        [DataMember]
        public Type ReturnDataType { get; set; }

        [DataMember]
        public object ReturnData { get; set; }

        /// <summary>
        /// An argument-less new AgentServiceReturn() binds to this constructor, not the
        /// all-optional one below; both give Success with no message, data or data type.
        /// </summary>
        public AgentServiceReturn()
        {
            this.ReturnMessage = null;
            this.ReturnResult = AgentServiceReturnResult.Success;
            this.ReturnData = null;
            this.ReturnDataType = null;
        }

        public AgentServiceReturn(AgentServiceReturnResult returnResult = AgentServiceReturnResult.Success, ErrorMessage returnMessage = null, Object returnData = null, Type returnDataType = null)
        {
            this.ReturnMessage = returnMessage;
            this.ReturnResult = returnResult;
            this.ReturnData = returnData;
            this.ReturnDataType = returnDataType;
        }
    }
}
