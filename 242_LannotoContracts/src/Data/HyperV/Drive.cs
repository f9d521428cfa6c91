namespace Lannoto.Contracts.Data.HyperV
{
  /// <summary>
  /// Contains information about a virtual machine drive.
  /// </summary>
  public struct Drive
  {
    /// <summary>
    /// Constructor for the Disk structure.
    /// </summary>
    /// <param name="controllerType">The type of the controller handling the drive (i.e.: SCSI, IDE, Legacy)</param>
    /// <param name="controllerNumber">The number of the controller handling the drive</param>
    /// <param name="driveNumber">The address of the drive on the controller</param>
    /// <param name="driveType">The type of drive (i.e.: disk, cd/dvd)</param>
    /// <param name="drivePath">The path to the file representing the drive (..\virtual vhds\disk1.vhd)</param>
    public Drive(string controllerType, int controllerNumber, int driveNumber, string driveType, string drivePath)
    {
      // A struct constructor must assign every field before it returns, which is why each overload
      // sets all five.
      this.ControllerType = controllerType;
      this.ControllerNumber = controllerNumber;
      this.DriveNumber = driveNumber;
      this.DriveType = driveType;
      this.DrivePath = drivePath;
    }

    /// <summary>
    /// Constructor for the Disk structure.
    /// </summary>
    /// <param name="driveType">The type of drive (i.e.: disk, cd/dvd)</param>
    /// <param name="drivePath">The path to the file representing the drive (..\virtual vhds\disk1.vhd)</param>
    public Drive(string driveType, string drivePath)
    {
      // Without a controller, -1 marks the controller and drive numbers as unknown, and the empty
      // controller type does the same.
      this.ControllerType = "";
      this.ControllerNumber = -1;
      this.DriveNumber = -1;
      this.DriveType = driveType;
      this.DrivePath = drivePath;
    }

    /// <summary>
    /// Constructor for the Disk structure.
    /// </summary>
    /// <param name="drivePath">The path to the file representing the drive (..\virtual vhds\disk1.vhd)</param>
    public Drive(string drivePath)
    {
      // Only the path is known here, so both type fields are left empty and both numbers are -1,
      // as in the two-argument overload.
      this.ControllerType = "";
      this.ControllerNumber = -1;
      this.DriveNumber = -1;
      this.DriveType = "";
      this.DrivePath = drivePath;
    }

    /// <summary>
    /// The <code>ControllerType</code> member variable stores the type of the controller handling the drive (i.e.: SCSI, IDE, Legacy).
    /// </summary>
    public string ControllerType;
    /// <summary>
    /// The <code>DriveType</code> member variable stores the type of drive (i.e.: disk, cd/dvd).
    /// </summary>
    public string DriveType;
    /// <summary>
    /// The <code>DrivePath</code> member variable stores the path to the file representing the drive (..\virtual vhds\disk1.vhd).
    /// </summary>
    public string DrivePath;
    /// <summary>
    /// The <code>ControllerNumber</code> member variable stores the number of the controller handling the drive.
    /// </summary>
    public int ControllerNumber;
    /// <summary>
    /// The <code>DriveNumber</code> member variable stores store the address of the drive on the controller.
    /// </summary>
    public int DriveNumber;
  }
}
