namespace Lannoto.Services.Agent.Worker
{
    // The kind of monitoring console a connection (Type) names. Values this build chose (the web page reads the int).
    public enum CmcInstanceType
    {
        AHB = 0
    }
}
