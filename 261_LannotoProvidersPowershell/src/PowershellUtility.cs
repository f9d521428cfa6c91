/*
 * Helpers that detect whether a PowerShell run failed and join its error records into one text.
 */
using System.Management.Automation;
using System.Text;

namespace Lannoto.Providers.Powershell
{
	public static class PowershellUtility
	{
		public static bool HasErrors(this PowerShell ps)
		{
			return ps.HadErrors || ps.Streams.Error.Count > 0;
		}

		public static string FormatErrorMessages(PSDataCollection<ErrorRecord> errors)
		{
			// Null or empty input gives a fixed placeholder, so the result is never empty.
			if (errors == null || errors.Count == 0)
			{
				return "Unknown error";
			}
			var sb = new StringBuilder();
			foreach (var errorRecord in errors)
			{
				sb.AppendLine(errorRecord.Exception.Message);
				if (!string.IsNullOrEmpty(errorRecord.ScriptStackTrace))
				{
					sb.AppendLine(errorRecord.ScriptStackTrace);
				}
			}
			return sb.ToString();
		}
	}
}
