namespace eswrapper.xmlparser {
    /// <summary>
    /// Refer to EWS Managed API ContactType and EWS Schema for AttendeeType
    /// </summary>
    enum AttendeeTypeEnum {
        /// <summary>
        /// Required is pinned to 0, so it is the default value of an unset field. The rest follow
        /// in order (1, 2, 3), so reordering changes their numbers.
        /// </summary>
        Required = 0,
        Optional,
        Organizer,
        Resources
    } // AttendeeTypeEnum
} // namespace eswrapper.xmlparser
