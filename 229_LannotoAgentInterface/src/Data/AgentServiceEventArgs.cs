/*
 * Event data for agent service notifications: CallbackType names the event and Argument holds its
 * payload as an object, both sent as WCF data members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Lannoto.Agent.Interface.Data
{
    /// <summary>
    /// Lets the serializer accept an ErrorMessage list, a string or a bool as the object-typed
    /// Argument.
    /// </summary>
    [DataContract]
    [KnownType(typeof(List<Lannoto.Contracts.Data.Messages.ErrorMessage>))]
    [KnownType(typeof(string))]
    [KnownType(typeof(bool))]
    public class AgentServiceEventArgs : EventArgs
    {
        [DataMember]
        public object Argument { get; set; }

        [DataMember]
        public AgentServiceEventType CallbackType { get; set; }

        public AgentServiceEventArgs(AgentServiceEventType callbackType, object argument)
        {
            this.CallbackType = callbackType;
            this.Argument = argument;
        }
    }
}
