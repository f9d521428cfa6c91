/*
 * Groups a parent path, a new folder name and the host it belongs to.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
{
    public class CreateNewDirectoryParameters
    {
        public string ParentPath { get; set; }

        public string FolderName { get; set; }

        public HostBrief Host { get; set; }
    }
}
