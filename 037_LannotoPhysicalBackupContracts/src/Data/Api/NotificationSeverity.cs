namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    /// <summary>
    /// Members count upward from Info = 0 in declaration order.
    /// </summary>
    public enum NotificationSeverity
    {
        Info = 0,
        Success,
        Warning,
        Danger,
        // Names the error reporter uses.
        Information = Info,
        Error = Danger
    }
}
