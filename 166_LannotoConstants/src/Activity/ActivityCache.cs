namespace Lannoto.Constants.Activity
{
    /// <summary>
    /// How long, in milliseconds, an activity entry stays in the activity cache without an update
    /// or keep-alive before it is cleared as stale: 60000 ms is one minute.
    /// </summary>
    public static class ActivityCache
    {
        public const long TimeToLive = 60000;
    }
}
