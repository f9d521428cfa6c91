/*
 * Pairs an instant boot status with an error message. The statuses-ready types use it as their
 * dictionary value.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using Messages;
    using System.Runtime.Serialization;

    [DataContract]
    public class InstantBootData
    {
        [DataMember] public InstantBootStatus InstantBootStatus { get; set; }

        [DataMember] public ErrorMessage ErrorMessage { get; set; }
    }
}
