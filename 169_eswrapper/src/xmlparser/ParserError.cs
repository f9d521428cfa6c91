namespace eswrapper.xmlparser {
    /// <summary>
    /// Represent the single Xml error
    /// </summary>
    enum ParserError {
        /// <summary>
        /// OK is 0 and failure is negative, so callers can test for success against zero. NoNode
        /// means an expected element was absent.
        /// </summary>
        OK = 0, NoNode = -1
    } // ParserError
} // namespace eswrapper.xmlparser
