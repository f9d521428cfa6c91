namespace eswrapper.xmlparser {
    /// <summary>
    /// This class represents a void Xml Sensitivity value
    /// </summary>
    static class XmlSensitivity {
        /// <summary>
        /// These are the literal sensitivity strings. Normal repeats the text of
        /// XmlImportance.Normal, so check which class is meant when comparing.
        /// </summary>
        public const string Confidential = "Confidential", Normal = "Normal", Personal = "Personal", Private = "Private";
    } // XmlSensitivity
} // namespace eswrapper.xmlparser
