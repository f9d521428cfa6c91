/*
 * Formats hash bytes as text and compares two such strings.
 */
namespace Lannoto.EndPointBackup.Manager.Upgrade.Helpers
{
	public static class Checksums
	{
		/// <summary>
		/// Each byte becomes two uppercase hex digits after a "0x" prefix. Byte 60 gives 60/16=3
		/// and 60%16=12, so "3C", and a 20-byte SHA-1 hash yields 42 characters.
		/// </summary>
		public static string HexStr(byte[] data)
		{
			char[] hex = {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
		                      'A', 'B', 'C', 'D', 'E', 'F'};
			int index = 0, length = data.Length;
			char[] buff = new char[length * 2 + 2];
			buff[index++] = '0';
			buff[index++] = 'x';
			for (int i = 0; i < length; i++)
			{
				byte value = data[i];
				buff[index++] = hex[value / 16];
				buff[index++] = hex[value % 16];
			}
			return new string(buff, 0, buff.Length);
		}

		/// <summary>
		/// Ordinal, case-sensitive equality, so an expected value must match HexStr's "0x" and
		/// uppercase form; a null first argument throws.
		/// </summary>
		public static bool Match(string checksumA, string checksumB)
		{
			return checksumA.Equals(checksumB);
		}
	}
}
