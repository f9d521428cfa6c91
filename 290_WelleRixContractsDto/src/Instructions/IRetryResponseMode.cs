namespace WelleRix.Contracts.Dto.Instructions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Response modes available for instruction resending
    /// </summary>
    [Serializable]
    [DataContract]
    public enum ResponseMode
    {
        /// <summary>
        /// Pong is always called, even if the Instruction is already Processed and we are just resending. This is the old and default behaviour.
        /// </summary>
        [EnumMember] Always,
        /// <summary>
        /// Pong is called only if the Instruction hasn't yet been Processed. 
        /// Use this mode to receive the execution result of the Instruction if you think you may have missed it.
        /// </summary>
        [EnumMember] Never,
    }

    /// <summary>
    /// Retry modes available for instruction resending
    /// </summary>
    [Serializable]
    [DataContract]
    public enum RetryMode
    {
        /// <summary>
        /// Resending is disabled. Whatever is expected not to arrive then will not.
        /// </summary>
        [EnumMember] NoRetries,
        /// <summary>
        /// Resend several times, trying to get the execution result of an Instruction, even if the service you are expecting it
        /// to be delivered to is currently disconnected, thus deferring the delivery until it is reconnected (if it is not
        /// deferred, then it is not resent, as its delivery is expected to succeed)
        /// </summary>
        [EnumMember] SeveralRetries,
        /// <summary>
        /// Resending will only occur if the service whose result of an Instruction you are expecting is connected while you are listening for it,
        /// otherwise the instruction won't be resent. Total time is aprox. 6 seconds.
        /// </summary>
        [EnumMember] NoRetriesOnlyConnected,
        /// <summary>
        /// Resend several times, trying to get the execution result of an Instruction, only if the service you are expecting it
        /// to be delivered to is currently connected
        /// </summary>
        [EnumMember] SeveralRetriesOnlyConnected,
    }
}
