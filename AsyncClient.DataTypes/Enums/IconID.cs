namespace AsyncClient.DataTypes.Enums
{
    /// <summary>
    /// Icons the browser shows beside mailboxes, folders, items and attachments (NullIcon: none).
    /// </summary>
    public enum IconID
    {
        NullIcon,
        Mailbox,
        FolderClosed,
        BaseClosed,
        CalendarClosed,
        ContactClosed,
        StickyClosed,
        TaskNewUnreadNotComplete,
        JournalClosed,
        Reminder,
        FileAttachment2
    }
}
