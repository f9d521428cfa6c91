/*
 * Wraps a service call's outcome as a result code, an optional error message and a payload. There
 * is a generic form with a typed payload and a non-generic form that keeps the payload as object
 * alongside its Type. Both forms default to Success with no message and no data. Only the
 * non-generic form renders its members into a tracing property dictionary.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.Messages;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Services
{
    [DataContract]
    public class ServiceReturn<T>
    {
        [DataMember]
        public ServiceReturnResult ReturnResult { get; set; }

        [DataMember]
        public ErrorMessage ReturnMessage { get; set; }

        /// <summary>
        /// Accept any Return object
        /// </summary>
        [DataMember]
        public T ReturnData { get; set; }

        /// <summary>
        /// new ServiceReturn&lt;T&gt;() binds here rather than to the all-optional constructor
        /// below, because C# prefers the overload needing no default arguments; both give Success,
        /// a null message and default(T).
        /// </summary>
        public ServiceReturn()
        {
            ReturnMessage = null;
            ReturnResult = ServiceReturnResult.Success;
            ReturnData = default(T);
        }

        /// <summary>
        /// Named arguments let a caller set only some parts: new
        /// ServiceReturn&lt;int&gt;(returnData: 5) gives Success, no message and 5.
        /// </summary>
        public ServiceReturn(ServiceReturnResult returnResult = ServiceReturnResult.Success, ErrorMessage returnMessage = null, T returnData = default(T))
        {
            ReturnMessage = returnMessage;
            ReturnResult = returnResult;
            ReturnData = returnData;
        }
    }

    /// <summary>
    /// This object is used internally as a wrapper around returns from service operations
    /// Similar to ServiceReturn but does not require a Generic to work
    /// </summary>
    [DataContract]
    public class ServiceReturn : IRenderableAsProperties
    {
        [DataMember]
        public ServiceReturnResult ReturnResult { get; set; }

        [DataMember]
        public ErrorMessage ReturnMessage { get; set; }

        /// <summary>
        /// Stored separately because an object payload does not carry its intended type; nothing
        /// here checks it against ReturnData's runtime type.
        /// </summary>
        [DataMember]
        public Type ReturnDataType { get; set; }

        /// <summary>
        /// Accept any Return object
        /// </summary>
        [DataMember]
        public object ReturnData { get; set; }

        public ServiceReturn()
        {
            ReturnMessage = null;
            ReturnResult = ServiceReturnResult.Success;
            ReturnData = null;
            ReturnDataType = null;
        }

        public ServiceReturn(ServiceReturnResult returnResult = ServiceReturnResult.Success, ErrorMessage returnMessage = null, object returnData = null, Type returnDataType = null)
        {
            ReturnMessage = returnMessage;
            ReturnResult = returnResult;
            ReturnData = returnData;
            ReturnDataType = returnDataType;
        }

        public void RenderTo(System.Collections.Generic.IDictionary<string, object> props)
        {
            props[nameof(ReturnResult)] = ReturnResult;
            props[nameof(ReturnMessage)] = ReturnMessage;
            props[nameof(ReturnDataType)] = ReturnDataType;
            // Adds four entries, overwriting any existing keys with these names; null members are
            // stored as null.
            props[nameof(ReturnData)] = ReturnData;
        }
    }
}
