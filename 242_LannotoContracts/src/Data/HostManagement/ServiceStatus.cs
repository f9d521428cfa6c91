/*
 * Holds whether a Windows service is stopped and its start mode.
 */
using System.ServiceProcess;

namespace Lannoto.Contracts.Data.HostManagement
{
  public class ServiceStatus
  {
    public bool IsStopped { get; set; }
    public ServiceStartMode StartMode { get; set; }
  }
}
