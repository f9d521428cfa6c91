/*
 * Holds the offsite copy setting: a fixed ID, whether multiple locations are allowed, and how
 * many, defaulting to enabled and 2.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class OffsiteCopySetting : IIdentifiable
    {
        public const bool DefaultMultipleLocationsEnabled = true;
        public const int DefaultMaximumLocationsAllowed = 2;

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public bool MultipleLocationsEnabled { get; set; }

        [DataMember]
        public int MaximumLocationsAllowed { get; set; }

        public OffsiteCopySetting()
        {
            // Every new instance gets the same constant ID, so all of them address one record by
            // ID.
            ID = "00d65b94-cfc6-4b51-98c4-e7670d77dddb";
            MultipleLocationsEnabled = DefaultMultipleLocationsEnabled;
            MaximumLocationsAllowed = DefaultMaximumLocationsAllowed;
        }
    }
}
