using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Common
{

	/// <summary>
	/// Our software keeps a list of warnings being generated during 
	/// every backup and restore operations.
	/// The instance exist during the whole operation.
	/// </summary>
	public class WarningList
	{
		/// <summary>
		/// A list of warning messages, collected during each backup and
		/// restore operation. Gets disposed of, after the operation ends
		/// </summary>
		private List<string> warningList = new List<string>();

		private readonly object warningListLock = new object();

		/// <summary>
		/// Adds a new warning, to the list
		/// </summary>
		/// <param name="warningText"></param>
		/// <returns></returns>
		public int Add(string warningText)
		{
			lock (warningListLock)
			{
				warningList.Add(warningText);
				// The count is read inside the lock, so it includes this warning even when other
				// threads are adding at the same time.
				return warningList.Count;
			}
		}

		/// <summary>
		/// Returns the entire list of warnings collected during the current operation
		/// </summary>
		/// <returns></returns>
		public List<string> GetWarnings()
		{
			// Returns a copy, so callers can enumerate it while other threads keep adding
			// warnings.
			List<string> returnList = new List<string>();
			lock (warningListLock)
			{
				returnList.AddRange(warningList.ToArray());
				
				return returnList;
			}
		}

		public void Clear()
		{
			lock (warningListLock)
			{
				warningList.Clear();
			}
		}
	}
}
