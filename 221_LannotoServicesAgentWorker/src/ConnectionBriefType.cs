namespace Lannoto.Services.Agent.Worker
{
    // The kind of sign-in a ConnectionBrief (Type, an int) carries. Values this build chose (the web page reads the int).
    public static class ConnectionBriefType
    {
        public const int OperatingSystemAuthentication = 0;
    }
}
