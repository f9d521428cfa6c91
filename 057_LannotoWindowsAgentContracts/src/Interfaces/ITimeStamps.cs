/*
 * Converts between DateTime values and timestamp strings, and builds or strips timestamped log and
 * database file names.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;

	public interface ITimeStamps
	{
		DateTime ConvertString(string timestampString);

		DateTime ExtractTimestamp(string fullString);

		string GetLogFileWithTimestamp(string prefix = "");

		string GetDbFileWithTimestamp(DateTime dateTime, string prefix = "");

		string StripTimestamp(string fullString);

		string GetPlainTimestampString(DateTime dateTime);
	}
}
