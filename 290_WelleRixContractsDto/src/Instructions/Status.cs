namespace WelleRix.Contracts.Dto.Instructions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Processing status of an Instruction
    /// </summary>
    [Serializable]
    [DataContract]
    public enum Status
    {
        /// <summary>
        /// Pending is 0 and so is default(Status): an instruction whose status was never set reads
        /// as Pending. Keep it first.
        /// </summary>
        [EnumMember] Pending,
        [EnumMember] Processing,
        [EnumMember] Processed
    }
}
