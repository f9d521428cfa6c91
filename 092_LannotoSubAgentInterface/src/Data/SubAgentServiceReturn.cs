/*
 * Carries the outcome of a sub-agent service call in one serializable object: a result code, an
 * optional ErrorMessage, and an optional payload with its Type, which every contract operation in
 * this library returns.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.SubAgent.Interface.Data {
    [DataContract]
    public class SubAgentServiceReturn {
        [DataMember] public SubAgentServiceReturnResult ReturnResult { get; set; }
        [DataMember] public ErrorMessage ReturnMessage { get; set; }
        [DataMember] public Type ReturnDataType { get; set; }
        [DataMember] public Object ReturnData { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors when it deserializes, so members
        /// missing from a message stay at their default values rather than the ones set here.
        /// </summary>
        public SubAgentServiceReturn() {
            ReturnMessage = null;
            ReturnResult = SubAgentServiceReturnResult.Success;
            ReturnData = null;
            ReturnDataType = null;
        }

        /// <summary>
        /// With no arguments, `new SubAgentServiceReturn()` binds to the parameterless constructor,
        /// because C# prefers a candidate that needs no omitted optional parameters.
        /// </summary>
        public SubAgentServiceReturn(
            SubAgentServiceReturnResult returnResult = SubAgentServiceReturnResult.Success,
            ErrorMessage returnMessage = null,
            Object returnData = null,
            Type returnDataType = null
            ) {
            ReturnMessage = returnMessage;
            ReturnResult = returnResult;
            ReturnData = returnData;
            ReturnDataType = returnDataType;
        }
    }
}
