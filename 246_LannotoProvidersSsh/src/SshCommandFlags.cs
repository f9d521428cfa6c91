using System;

namespace Lannoto.Providers.Ssh
{
    /// <summary>
    /// Values combine as bits; Default sets both.
    /// </summary>
    [Flags]
    public enum SshCommandFlags
    {
        ThrowIfUnsuccessful = 1,
        TraceOutcome = 2,
        Default = ThrowIfUnsuccessful | TraceOutcome
    }
}
