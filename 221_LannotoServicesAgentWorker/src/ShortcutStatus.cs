namespace Lannoto.Services.Agent.Worker
{
    /// <summary>
    /// The state of a dashboard shortcut (DashboardShortcutBrief.Status): a setup step still to do,
    /// done, or not open yet because an earlier step is missing.
    /// </summary>
    public static class ShortcutStatus
    {
        public const int Pending = 0;
        public const int Completed = 1;
        public const int Disabled = 2;
    }
}
