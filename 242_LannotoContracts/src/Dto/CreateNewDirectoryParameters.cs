/*
 * Names a folder to create under a parent path on a given host.
 */
namespace Lannoto.Contracts.Dto
{
  public class CreateNewDirectoryParameters
  {
    public string ParentPath { get; set; }

    public string FolderName { get; set; }

    public HostBrief Host { get; set; }
  }
}
