namespace Lannoto.Services.Agent.Worker
{
    // How the auto configuration assigns virtual machines (VmsAssignMethodSelected). Values this build chose (the web page reads the int).
    public enum VmSelectedMethod
    {
        AutoGenerate = 0
    }
}
