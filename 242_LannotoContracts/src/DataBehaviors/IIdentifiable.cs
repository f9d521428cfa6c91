namespace Lannoto.Contracts.DataBehaviors {
    /// <summary>
    /// Defines an object with an identity string (for use in GUID scenarios)
    /// </summary>
    public interface IIdentifiable {
        /// <summary>
        /// The object's identity, use 'Guid.ToString()' for GUIDs
        /// </summary>
        string ID { get; set; }
    }
}
