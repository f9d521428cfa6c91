using System;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Represents the unique identifier of a file being stored on the ground layer.
    /// Standard files only
    /// </summary>
    public class OriginFileKey
    {
        public string Product;
        public Guid Key1;
        public string Key2;
    }
}
