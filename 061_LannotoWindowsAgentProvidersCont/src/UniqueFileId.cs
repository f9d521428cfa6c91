namespace Lannoto.WindowsAgent.Providers.Controller
{
    /// <summary>
    /// A file picked for restore: "catalogueIndex|fileReferenceNumber" as the catalogue browser
    /// lists it (for example "1|5"), or a volume name, which stands for the whole volume.
    /// </summary>
    internal class UniqueFileId
    {
        public int FileCatalogueIndex { get; set; }

        public ulong FileReferenceNumber { get; set; }

        public string VolumeName { get; set; }

        public UniqueFileId(string id)
        {
            var parts = (id ?? string.Empty).Split('|');
            if (parts.Length == 2 && int.TryParse(parts[0], out var index) && ulong.TryParse(parts[1], out var fileReferenceNumber))
            {
                this.FileCatalogueIndex = index;
                this.FileReferenceNumber = fileReferenceNumber;
            }
            else
            {
                this.VolumeName = id;
            }
        }
    }
}
