namespace eswrapper.xmlparser {
    /// <summary>
    /// The type of an item
    /// </summary>
    enum ItemTypesEnum {
        /// <summary>
        /// None is 0, so an unset field reads as no item type. Values after it are numbered by
        /// position (Activity 1 through Post 10), so insert new kinds only at the end.
        /// </summary>
        None = 0, Activity, Appointment, Contact, Note, Item, Task, File, StickyNote, Meeting, Post
    }
} // namespace eswrapper.xmlparser
