/*
 * Copies what remains of a stream into a byte array, reading 16 KB at a time until Read returns 0;
 * the input is not rewound or disposed here.
 */
namespace RenvaNor.Providers.Azure.Helpers
{
    using System.IO;

    public static class StreamUtilities
    {
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
