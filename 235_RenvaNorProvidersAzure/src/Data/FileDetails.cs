/*
 * Holds one file name with its checksum; the FilesTable helpers fill it from a files table row,
 * taking the name from the row key.
 */
namespace RenvaNor.Providers.Azure.Data
{
    public class FileDetails
    {
        public FileDetails(string filename, string checksum)
        {
            this.Filename = filename;
            this.Checksum = checksum;
        }

        public string Filename { get; set; }

        public string Checksum { get; set; }
    }
}
