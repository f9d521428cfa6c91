/*
 * Names a folder to create under a parent folder on one host, with no serialization attributes.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    public class CreateFolderInstruction
    {
        public string HostId { get; set; }

        public string ParentFolder { get; set; }

        public string Folder { get; set; }
    }
}
