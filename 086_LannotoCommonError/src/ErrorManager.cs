using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Common.Error
{
	/// <summary>
	/// User code is not expected to use this. Use the extensions methods on System.Exception move than these statics.
	/// </summary>
	public static class ErrorManager
	{
		public const string InfoKey = "Lannoto.Info";

		/// <summary>
		/// A null errorInfos is ignored, but a null exception throws on the Data access.
		/// </summary>
		public static void AddErrorInfo(System.Exception ex, IEnumerable<ErrorInfo> errorInfos)
		{
			if (errorInfos != null)
			{
				// Reuses the list already in Data, so repeated adds accumulate on one exception in
				// order.
				var list = (IList<ErrorInfo>)ex.Data[InfoKey];
				if (list == null)
				{
					list = new List<ErrorInfo>();
					ex.Data[InfoKey] = list;
				}
				foreach (var info in errorInfos)
					list.Add(info);
			}
		}

		/// <summary>
		/// Always returns a sequence, empty when nothing was attached.
		/// </summary>
		public static IEnumerable<ErrorInfo> GetErrorInfos(System.Exception ex)
		{
			var list = (IList<ErrorInfo>)ex.Data[InfoKey];
			if (list != null)
				return list;
			return Enumerable.Empty<ErrorInfo>();
		}
	}
}
