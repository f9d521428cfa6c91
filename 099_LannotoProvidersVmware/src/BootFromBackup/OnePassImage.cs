/*
 * Presents a seekable stream as a disk image of 512-byte sectors, so disk code can read and write
 * it by sector index. Each read or write turns the sector index into a byte offset, seeks the
 * shared stream there, and then transfers data. The image size is the stream length.
 */
using DiskAccessLibrary;
using System;
using System.IO;

namespace Lannoto.Providers.Vmware.BootFromBackup
{
    public class OnePassImage : DiskImage
    {

        private readonly Stream stream;

        public OnePassImage(string identifier, Stream stream) : base(identifier)
        {
            this.stream = stream;
        }



        public override byte[] ReadSectors(long sectorIndex, int sectorCount)
        {
            try
            {
                CheckBoundaries(sectorIndex, sectorCount);
                // Sector 3 maps to byte offset 3 * 512 = 1536.
                long offset = sectorIndex * BytesPerSector;
                stream.Seek(offset, SeekOrigin.Begin);
                // A request for 4 sectors allocates 4 * 512 = 2048 bytes.
                byte[] data = new byte[BytesPerSector * sectorCount];
                // Reading continues until the buffer is full or the stream ends; bytes past the end
                // of the stream stay zero in the returned buffer.
                int total = 0;
                while (total < data.Length)
                {
                    int read = stream.Read(data, total, data.Length - total);
                    if (read <= 0)
                    {
                        break;
                    }
                    total += read;
                }

                return data;
            }
            catch (Exception)
            {
                return new byte[BytesPerSector * sectorCount];
            }
        }

        public override void WriteSectors(long sectorIndex, byte[] data)
        {
            try
            {
                // The sector count is rounded down, so a 1000-byte buffer is checked as one sector
                // while all 1000 bytes are written.
                CheckBoundaries(sectorIndex, data.Length / BytesPerSector);
                long offset = sectorIndex * BytesPerSector;
                stream.Seek(offset, SeekOrigin.Begin);
                stream.Write(data, 0, data.Length);
                
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override void ExtendFast(long additionalNumberOfBytes)
        {
            
        }

        public override void Extend(long additionalNumberOfBytes)
        {
            
        }

        public override int BytesPerSector
        {
            get
            {
                return 512;
            }
        }

        public override long Size
        {
            get
            {
                // The size follows the stream's current length.
                return stream.Length;
            }
        }
    }
}
