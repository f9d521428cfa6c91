namespace Lannoto.Services.Agent.Worker
{
    // A monitoring console instance's connection and backup-location state. Values this build chose (the web page reads the int).
    public enum CmcConnectionDetailsStatus
    {
        Fine = 0
    }
}
