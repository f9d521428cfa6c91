namespace Lannoto.Base.Utilities.Hashes
{
    public static class Checksums
    {
        /// <summary>
        /// "0x" and two uppercase hex digits per byte: {0x0A, 0xFF} gives "0x0AFF".
        /// </summary>
        public static string HexStr(byte[] data)
        {
            const string hexDigits = "0123456789ABCDEF";
            var chars = new char[(data.Length * 2) + 2];
            chars[0] = '0';
            chars[1] = 'x';
            for (int i = 0; i < data.Length; i++)
            {
                chars[2 + (2 * i)] = hexDigits[data[i] >> 4];
                chars[3 + (2 * i)] = hexDigits[data[i] & 0xF];
            }
            return new string(chars);
        }
    }
}
