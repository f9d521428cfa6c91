namespace eswrapper.xmlparser {
    /// <summary>
    /// Represent a void Xml message-importance-value
    /// </summary>
    static class XmlImportance {
        /// <summary>
        /// These are the literal strings for importance, matched by exact, case-sensitive text.
        /// Edit them only together with whatever produces or reads them.
        /// </summary>
        public const string High = "High", Normal = "Normal", Low = "Low";
    } // XmlImportance
} // namespace eswrapper.xmlparser
