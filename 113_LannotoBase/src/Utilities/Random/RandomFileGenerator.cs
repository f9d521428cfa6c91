/*
 * Writes a file of the given size filled with zero bytes, replacing any existing file; the
 * timestamp is set after writing, since writing changes it.
 */
using System;
using System.IO;

namespace Lannoto.Base.Utilities.Random
{
    public class RandomFileGenerator
    {        
        public void CreateNewFile(string fileLocation, long sizeInBytes, DateTime lastModified)
        {
            this.CreateNewFile(fileLocation, sizeInBytes);
            File.SetLastWriteTime(fileLocation, lastModified);

        }

        public void CreateNewFile(string fileLocation, long sizeInBytes)
        {
            File.WriteAllBytes(fileLocation, new byte[sizeInBytes]);
        }
    }
}
