/*
 * Chooses whether auto-configuration covers only newly discovered VMs or also the current
 * unconfigured ones.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public enum AutoConfigurationMethod
    {
        NewlyDiscoveredVms = 1,
        CurrentUngofiguredAndNewlyDiscoveredVms = 2
    }
}
