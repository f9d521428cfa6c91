using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Common.Error
{
	/// <summary>
	/// Extensions for handling errors.
	/// </summary>
	public static class Extensions
	{
		/// <summary>
		/// Adds error info to the exception.
		/// </summary>
		/// <param name="ex">The exception.</param>
		/// <param name="errorInfos"></param>
		/// <returns></returns>
		public static System.Exception Add(this System.Exception ex, params ErrorInfo[] errorInfos)
		{
			ErrorManager.AddErrorInfo(ex, errorInfos);
			return ex;
		}

		/// <summary>
		/// Retrieves error info for the exception.
		/// </summary>
		/// <param name="ex"></param>
		/// <returns></returns>
		public static IEnumerable<ErrorInfo> GetErrorInfos(this System.Exception ex)
		{
			return ErrorManager.GetErrorInfos(ex);
		}

		/// <summary>
		/// Returns all the exceptions.
		/// This is useful, and designed, for when there's a chain of exceptions
		/// and the code doesn't know the type of the wrapper, or inner, exceptions.
		/// This walks the tree of exceptions.
		/// </summary>
		/// <param name="ex">The exception.</param>
		/// <returns></returns>
		public static IEnumerable<System.Exception> All(this System.Exception ex)
		{
			// Depth-first, parent first; the null check also ends the walk at the last
			// InnerException.
			if (ex != null)
			{
				yield return ex;
				// For aggregates every inner exception is walked, not just the first one that
				// InnerException exposes.
				if (ex is AggregateException ag)
				{
					foreach (var innerException in ag.InnerExceptions)
					{
						foreach (var e in innerException.All())
							yield return e;
					}
				}
				else
				{
					foreach (var ig in ex.InnerException.All())
						yield return ig;
				}
			}
		}

		/// <summary>
		/// Returns all the error infos in all the exceptions.
		/// This is an aggregate (example how to use All()),
		/// and meant for when there's a chain of exceptions
		/// and the code doesn't know the type of the wrapper, or inner, exceptions.
		/// This walks the tree of exceptions looking in all exceptions.
		/// </summary>
		/// <param name="ex">The exception.</param>
		/// <returns></returns>
		public static IEnumerable<ErrorInfo> AllErrorInfos(this System.Exception ex)
		{
			// Order follows All(), so an outer exception's infos come before those of its inner
			// exceptions.
			return ex.All().SelectMany(exc => exc.GetErrorInfos());
		}
	}
}
