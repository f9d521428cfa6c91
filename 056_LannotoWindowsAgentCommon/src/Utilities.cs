using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security.Principal;
using System.IO;
using System.IO.Compression;
using System.Text;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;

namespace Lannoto.WindowsAgent.Common
{
	/// <summary>
	/// A common methods to be used by all classes
	/// </summary>
	public static class Utilities
	{
		/// <summary>
		/// Function designed to:
		///  - Zip the contents of a directory
		/// </summary>
		/// <param name="originalPath">Name of the path to be zipped</param>
		/// <param name="finalPath">Name of the zip file</param>
		/// <returns></returns>
		public static bool ZipFolder(string originalPath, string finalPath) 
		{
			const string zipExtension = ".zip";
			string tempPath = originalPath;
			// ".zip" is always appended, so finalPath is given without an extension.
			string zipPath = finalPath + zipExtension;

			try
			{
				// CreateFromDirectory throws if the zip file already exists; that case returns
				// false like any other error.
				ZipFile.CreateFromDirectory(LongPaths.Fix(tempPath), LongPaths.Fix(zipPath));
			} 
			catch (Exception ex) 
			{
				Tracer.Error("Error in ZipFolder, when trying to zip " + tempPath + " to " + zipPath, ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Function designed to:
		///  - Deletes a file
		/// </summary>
		/// <param name="filePath">Name of the file to be deleted</param>
		/// <returns></returns>
		public static bool DeleteFile(string filePath)
		{
			try
			{
				// A missing file counts as success.
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
			}
			catch(Exception ex)
			{
				Tracer.Error("Error when trying to delete file " + filePath, ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Function designed to:
		///  - Deletes all contents of a directory, including sub-directories  
		/// </summary>
		/// <param name="directory">Name of the path to be deleted</param>
		/// <returns></returns>
		public static bool DeleteFilesAndFolders(string directory)
		{
			try
			{
				var dirInfo = new DirectoryInfo(directory);
				SetAttributesNormal(dirInfo);
				dirInfo.Delete(true);
			}
			catch (Exception ex)
			{
				Tracer.Error("Error in DeleteFilesAndFolders", ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Function designed to:
		///  - Get SID of user
		///  - If fails, returns empty
		/// </summary>
		/// <param name="user">Username we want to get the SID from</param>
		/// <returns></returns>
		public static string GetSIDForUser(string user)
		{
			// On failure the empty string is returned instead of null, so callers must check for
			// an empty result.
			string ret = "";
			try
			{
				ret = new NTAccount(user).Translate(typeof(SecurityIdentifier)).ToString();
			}
			catch (Exception ed)
			{
				Tracer.Error("Error in GetSIDForUser", ed);
			}

			return ret;
		}

		/// <summary>
		/// Function designed to:
		///  - Masks the first characters of a string
		/// </summary>
		/// <param name="plainString">String to apply mask</param>
		/// <param name="numberOfFirstCharacters">Number of first characters to keep (if 0 or larger than the string length, masks all)</param>
		/// <param name="returnMaskedCharacters">Boolean indicating whether to return the remaining characters masked one by one or "***..."</param>
		/// <returns>Masked string or empty if error</returns>
		public static string MaskExceptFirstCharacters(string plainString, int numberOfFirstCharacters = 0, bool returnMaskedCharacters = true)
		{
			try
			{
				if (string.IsNullOrEmpty(plainString))
				{
					return plainString;
				}

				// Zero, or a count longer than the string, masks every non-whitespace character
				// and keeps the whitespace.
				if (numberOfFirstCharacters == 0 || numberOfFirstCharacters > plainString.Length)
				{
					Regex rgx = new Regex("\\S");
					string result = rgx.Replace(plainString, "*");
					return result;
				}

				string firstCharaters = plainString.Substring(0, numberOfFirstCharacters);
				var maskedCharacter = "";
				if (returnMaskedCharacters)
				{
					maskedCharacter = plainString.Substring(numberOfFirstCharacters + 1, plainString.Length - 1 - numberOfFirstCharacters);
					Regex rgx = new Regex("\\S");
					maskedCharacter = rgx.Replace(maskedCharacter, "*");
				}
				else
				{
					// In this mode everything after the kept prefix becomes a fixed "***...",
					// which hides the original length.
					maskedCharacter += "***...";
				}

				return firstCharaters + maskedCharacter;
			}
			catch (Exception ed)
			{
				Tracer.Error("Error in MaskExceptFirstCharacters", ed);
			}

			return "";
		}

		/// <summary>
		/// Function designed to:
		///  - Masks every two characters of a string 
		/// </summary>
		/// <param name="plainString">String to apply the mask</param>
		/// <returns>Masked string</returns>
		public static string MaskEveryTwoCharacters(this string plainString)
		{
			// The output always starts with "***", even when nothing is masked afterwards.
			var ret = "***";

			const int charsToMask = 2;
			bool firstTime = true;
			bool maskChar = false;
			try
			{
				List<string> stringList;
				if (string.IsNullOrEmpty(plainString))
				{
					return plainString;
				}

				stringList = new List<string>();
				for (var i = 0; i < plainString.Length; i = i + charsToMask)
				{
					if (plainString.Length - i >= charsToMask)
					{
						stringList.Add(plainString.Substring(i, charsToMask));
					}
					else
					{
						stringList.Add(plainString.Substring(i, plainString.Length - i));
					}
				}

				// The first pair is always kept; after it, pairs are masked and kept in turn.
				// Example: "abcdef" gives "***ab**ef".
				foreach (var variable in stringList)
				{
					if (firstTime)
					{
						ret += variable;
						firstTime = false;
						maskChar = true;
						continue;
					}

					// Pairs holding '.' or '@' are kept, so the dots and the at sign of a host
					// name or email address stay visible. The masked/kept toggle still advances
					// for such a pair.
					if (variable.Contains(".") || variable.Contains("@"))
					{
						ret += variable;
					}
					else if (maskChar)
					{
						foreach (char ch in variable)
						{
							ret += "*";
						}
					}
					else
					{
						ret += variable;
					}

					maskChar = !maskChar;
				}
			}
			catch (Exception ed)
			{
				Tracer.Error("Error in MaskEveryTwoCharcters", ed);
			}

			return ret;
		}

		/// <summary>
		/// Function designed to:
		///  - Masks some bytes of the IP address based on a key
		/// </summary>
		/// <param name="ipAddress">IP Address to mask</param>
		/// <returns>The masked IP Address</returns>
		public static string MaskIPAddress(string ipAddress)
		{
			var ret = "***";
			try
			{
				if (string.IsNullOrEmpty(ipAddress))
				{
					return ipAddress;
				}

				if (ipAddress.Contains("localhost"))
				{
					return ipAddress;
				}

				// Input with no digits is treated as a host name and masked as text instead of
				// parsed as an address.
				bool maskIPAddress = System.Linq.Enumerable.Any(ipAddress, char.IsDigit);
				if (!maskIPAddress)
				{
					return MaskEveryTwoCharacters(ipAddress);
				}

				// More than one colon is taken as IPv6. A single colon is taken as IPv4 with a
				// port.
				if (System.Linq.Enumerable.Count(ipAddress, ch => ch == ':') > 1) //IPV6
				{
					string[] ipSplited = ipAddress.Split(':');
					var sbMask = new StringBuilder();
					// Every group but the last is replaced with asterisks of the same length. The
					// last group is left as it is.
					for (int i = 0; i < ipSplited.Length - 1; i++)
					{
						string quartet = ipSplited[i];
						sbMask.Append(new string('*', quartet.Length) + ":");
					}
					ret = $@"{sbMask}{ipSplited[ipSplited.Length - 1]}";
				}
				else if (ipAddress.Contains(":")) //IPV4 with port
				{
					var parts = ipAddress.Split(':');
					var splittedIP = parts[0].Split('.');
					if (splittedIP.Length == 4)
					{
						// Only the first two octets are hidden; the last two and the port stay
						// readable. A non-numeric octet makes uint.Parse throw, and the method
						// then returns "***".
						uint.Parse(splittedIP[0]);
						uint.Parse(splittedIP[1]);
						ret = $@"***.***.{splittedIP[2]}.{splittedIP[3]} : {parts[1]}";
					}
					else
					{
						// A host part that does not split into four dot-separated parts gives
						// "**", so it can be told apart from the "***" returned after an
						// exception.
						ret = "**";
					}
				}
				else //IPV4 without port (most common)
				{
					var splittedIP = ipAddress.Split('.');
					if (splittedIP.Length == 4)
					{
						uint.Parse(splittedIP[0]);
						uint.Parse(splittedIP[1]);
						ret = $@"***.***.{splittedIP[2]}.{splittedIP[3]}";
					}
					else
					{
						ret = "**";
					}
				}
			}
			catch (Exception ed)
			{
				Tracer.Error("Error in MaskIPAddress", ed);
			}

			return ret;
		}

		/// <summary>
		/// Function designed to:
		///  - Masks a word leaving the first and last character not masked 
		/// </summary>
		/// <param name="word">Word to mask</param>
		/// <returns>The masked string</returns>
		public static string MaskFirstLastCharacters(string word)
		{
			try
			{
				if (string.IsNullOrEmpty(word))
				{
					return word;
				}

				// Words of 1 to 4 characters get fixed shapes, so very short values do not show
				// most of their characters.
				if (word.Length == 1)
				{
					return "?";
				}
				if (word.Length == 2)
				{
					return "*";
				}
				if (word.Length == 3)
				{
					return $@"{word[0]}*";
				}
				if (word.Length == 4)
				{
					return $@"{word[0]}*{word[3]}";
				}

				// Words of five or more characters always give four characters, which hides their
				// length.
				return $@"{word[0]}**{word[word.Length - 1]}";
			}
			catch (Exception ed)
			{
				Tracer.Error("Error in MaskFirstLastCharacters", ed);
			}

			return word;
		}

		/// <summary>
		/// Function designed to:
		///  - Masks a path, leaving only the first character of the directory, the first two characters of the file name and the last character of the extension.
		/// For example "C:\Users\someone\Documents\Report.txt"
		/// Would be masked like: C*\Re*.*t
		/// </summary>
		/// <param name="path">The path to mask</param>
		/// <returns>The masked path</returns>
		public static string MaskFilePaths(this string path)
		{
			try
			{
				if (string.IsNullOrEmpty(path))
				{
					return path;
				}

				// Example: "C:\Users\x\Report.txt" gives the directory "C:\Users\x", which becomes
				// "C*"; the name "Report" becomes "Re*"; and ".txt" becomes ".*t". The result is
				// "C*\Re*.*t".
				string directory = Path.GetDirectoryName(path);
				string filename = Path.GetFileNameWithoutExtension(path);
				string extension = Path.GetExtension(path);

				if (string.IsNullOrWhiteSpace(directory))
				{
					directory = "";
				}
				else if (directory.Length > 1)
				{
					directory = $@"{directory[0]}*";
				}
				else
				{
					directory = "*";
				}

				// Names of two characters or fewer are masked completely.
				if (filename?.Length > 2)
				{
					filename = $@"{filename[0]}{filename[1]}*";
				}
				else
				{
					filename = "*";
				}

				if (string.IsNullOrWhiteSpace(extension))
				{
					extension = "";
				}
				else if (extension.Length > 2)
				{
					extension = $@".*{extension[extension.Length - 1]}";
				}
				else
				{
					extension = ".*";
				}

				// With an empty directory, Path.Combine returns just the masked file name.
				return Path.Combine(directory, filename) + extension;
			}
			catch (Exception ed)
			{
				Tracer.Error("Error in MaskFilePaths", ed);
			}

			// Returned only after an exception, such as invalid path characters in
			// Path.GetDirectoryName.
			return "***";
		}

		/// <summary>
		/// Function designed to:
		///  - Encrypt a string based on a key.
		///  - Suggestions: the key should be short and the text bigger than the key, so the key is used multiple times.
		/// </summary>
		/// <param name="text">Text to encrypt</param>
		/// <param name="key">Key to encrypt the text</param>
		/// <returns>A string containing the encrypted data</returns>
		public static string XorCrypt(string text, string key)
		{
			StringBuilder result = new StringBuilder();

			for (int c = 0; c < text.Length; c++)
			{
				// The key is repeated cyclically over the text. An empty key throws
				// DivideByZeroException from the modulo.
				result.Append((char)((uint)text[c] ^ key[c % key.Length]));
			}

			return result.ToString();
		}

		/// <summary>
		/// Function designed to:
		///  - Encrypt an integer based on a key.
		/// </summary>
		/// <param name="input">Number to be encrypted</param>
		/// <param name="key">Key to encrypt de number</param>
		/// <returns>The number encrypted</returns>
		public static uint XorCrypt(uint input, uint key)
		{
			return (input ^ key);
		}

		/// <summary>
		/// Clears attributes such as ReadOnly on every file and subfolder, because
		/// DirectoryInfo.Delete(true) fails on read-only entries.
		/// </summary>
		private static void SetAttributesNormal(DirectoryInfo dir)
		{
			foreach (var subDir in dir.GetDirectories())
			{
				// Recurses first, so the contents of a folder are reset before the folder itself.
				SetAttributesNormal(subDir);
				subDir.Attributes = FileAttributes.Normal;
			}

			foreach (var file in dir.GetFiles())
			{
				file.Attributes = FileAttributes.Normal;
			}
		}

		/// <summary>
		/// Implementation of binary search to find the disk area that a backup logical chunk belonges to (if any)
		/// </summary>
		/// <param name="diskLayout">The sorted list of disk areas</param>
		/// <param name="target">The target logical offset</param>
		/// <returns>The found disk area</returns>
		public static KeyValuePair<long, DiskAreaDetails> FindDiskArea(SortedList<long, DiskAreaDetails> diskLayout, long target)
		{
			int lo = 0, hi = diskLayout.Count - 1;
			while (lo <= hi)
			{
				// Written as lo plus half the gap, so that lo + hi cannot overflow int.
				int mid = lo + ((hi - lo) >> 1);

				if (diskLayout.Keys[mid] <= target)
					lo = mid + 1;
				else
					hi = mid - 1;
			}

			// Binary search for the last key that is less than or equal to target; when the loop
			// ends, hi points at it. Example: with keys 0, 1000 and 5000 and a target of 1200, hi
			// ends at index 1, so the area at 1000 is returned. The keys must be area start
			// offsets, which SortedList keeps in ascending order.
			if (hi < 0)
				return default(KeyValuePair<long, DiskAreaDetails>);
			return new KeyValuePair<long, DiskAreaDetails>(diskLayout.Keys[hi], diskLayout.Values[hi]);
		}
	}
}
