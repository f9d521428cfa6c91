// Stands in for DiskAccessLibrary.dll: a disk kept in an image (a file or a stream) that can grow.
namespace DiskAccessLibrary
{
    public abstract class DiskImage : Disk
    {
        private readonly string path;

        protected DiskImage(string diskImagePath)
        {
            path = diskImagePath;
        }

        /// <summary>
        /// The image's path or, for an image without a file, its identifier.
        /// </summary>
        public string Path
        {
            get { return path; }
        }

        /// <summary>
        /// Grows the image without clearing the added space.
        /// </summary>
        public abstract void ExtendFast(long additionalNumberOfBytes);

        /// <summary>
        /// Grows the image; the added space reads as zeros.
        /// </summary>
        public abstract void Extend(long additionalNumberOfBytes);
    }
}
