/*
 * Maps Proxmox power-state strings to InfrastructureStatus by exact, case-sensitive match; any
 * other value, including null, maps to Unknown.
 */
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Providers.Proxmox;

public static class Mapper
{
    public static InfrastructureStatus InfrastructureStatus(string powerState) => powerState switch
    {
        "online" or "started" => Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Online,
        "offline" or "stopped" => Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Offline,
        _ => Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Unknown,
    };
}
