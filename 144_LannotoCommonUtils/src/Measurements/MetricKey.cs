using System;

namespace Lannoto.Common.Utils.Measurements
{
    /// <summary>
    /// Names a metric by an id (an enum value or a number), an optional sub-key and an identifier
    /// (-1 for none). Ids compare by name, so an enum value is the same key whatever its number.
    /// </summary>
    public sealed class MetricKey : IEquatable<MetricKey>
    {
        private readonly string id;
        private readonly string subKey;
        private readonly int identifier;

        public MetricKey(object id, string subKey, int identifier)
        {
            this.id = id?.ToString();
            this.subKey = subKey;
            this.identifier = identifier;
        }

        public bool Equals(MetricKey other) =>
            other != null && id == other.id && subKey == other.subKey && identifier == other.identifier;

        public override bool Equals(object obj) => Equals(obj as MetricKey);

        public override int GetHashCode() => ((id?.GetHashCode() ?? 0) * 397 ^ (subKey?.GetHashCode() ?? 0)) * 397 ^ identifier;

        /// <summary>
        /// The sub-key where there is one, else the id; a non-negative identifier follows it.
        /// </summary>
        public override string ToString() => (subKey ?? id) + (identifier < 0 ? "" : " " + identifier);
    }
}
