/*
 * Exception holding a fixed snapshot of several inner exceptions. As a WrappedException it takes
 * the first one's message. The static helpers throw only for a non-empty set and flatten nested
 * aggregates into one list.
 */
namespace Lannoto.Base.Errors
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	
	public class LannotoAggregateException : WrappedException
	{
		private readonly ReadOnlyCollection<Exception> innerExceptions;

		/// <summary>
		/// A null sequence gives an empty collection and a null inner exception. Otherwise the
		/// sequence is enumerated twice, once for the first item and once for the copy.
		/// </summary>
		public LannotoAggregateException(IEnumerable<Exception> innerExceptions) :
			base(innerExceptions != null ? innerExceptions.FirstOrDefault() : null)
		{
			if (innerExceptions == null)
			{
				Exception[] exceptions = new Exception[0];
				this.innerExceptions = new ReadOnlyCollection<Exception>(exceptions);
			}
			else
			{
				this.innerExceptions = new ReadOnlyCollection<Exception>(innerExceptions.ToArray());
			}
		}

		public LannotoAggregateException(params Exception[] innerExceptions) : this((IEnumerable<Exception>)innerExceptions)
		{
		}

		public IEnumerable<Exception> InnerExceptions
		{
			get
			{
				return innerExceptions;
			}
		}

		public static void Throw(IEnumerable<Exception> exceptions)
		{
			if (exceptions != null && exceptions.Any())
			{
				throw new LannotoAggregateException(exceptions);
			}
		}

		public static void Aggregate(ref IList<Exception> list, Exception ex)
		{
			if (ex == null)
			{
				return;
			}

			// Aggregates are never added as such. Their inner exceptions are added one by one,
			// recursing through any nesting, and the list is created only when something is added.
			LannotoAggregateException altEx = ex as LannotoAggregateException;
			if (altEx == null)
			{
				if (list == null)
				{
					list = new List<Exception>();
				}
				list.Add(ex);
			}
			else
			{
				Aggregate(ref list, altEx);
			}
		}

		public static void Aggregate(ref IList<Exception> list, LannotoAggregateException ex)
		{
			if (ex == null || ex.InnerExceptions == null)
			{
				return;
			}

			foreach (var exception in ex.InnerExceptions)
			{
				Aggregate(ref list, exception);
			}
		}
	}
}
