/*
 * Identifiable record for one virtual disk: its ID and label, controller type and number, drive
 * number on that controller, and drive type and path.
 */
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.HostManagement
{
  public class VirtualDisk : IIdentifiable
  {
    public string ID { get; set; }
    public string ControllerType { get; set; }
    public string DriveType { get; set; }
    public string DrivePath { get; set; }
    public string Label { get; set; }
    public int ControllerNumber { get; set; }
    public int DriveNumber { get; set; }
  }
}
