namespace Lannoto.Services.Agent.Worker
{
    /// <summary>
    /// Host connectivity limits: a host raises its disconnection error once the throttle reaches
    /// MaximumDisconnections (3, the value the throttle's comment gives: the fourth offline check).
    /// </summary>
    public static class Connection
    {
        public const int MaximumDisconnections = 3;
    }
}
