namespace Lannoto.Providers.Notifications
{
    /// <summary>
    /// The generated base of the DisconnectedHosts template.
    /// </summary>
    public class DisconnectedHostsBase : TextTemplateBase
    {
    }
}
