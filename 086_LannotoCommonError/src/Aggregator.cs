using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Common.Error
{
	/// <summary>
	/// An instance of aggregator may be attached to a context, and
	/// multiple exceptions added until any or all are thrown.
	/// </summary>
	public class Aggregator
	{
		/// <summary>
		/// Stays null until the first non-empty Add, so an aggregator that was never fed allocates
		/// no list.
		/// </summary>
		List<Exception> exceptionList;

		/// <summary>
		/// Constructor.
		/// </summary>
		public Aggregator()
		{
		}

		/// <summary>
		/// Add the exceptions. Any null is ignored (e.g. in a finally block).
		/// </summary>
		/// <param name="exceptions">Handled or unhandled exceptions.</param>
		public void Add(params Exception[] exceptions)
		{
			// A null array or an empty call is skipped, and null elements are dropped.
			if (exceptions != null)
				exceptions = exceptions.Where(e => e != null).ToArray();
			if (exceptions != null && exceptions.Length > 0)
			{
				// The first batch seeds the list, later batches append in call order, and
				// duplicates are kept.
				if (exceptionList == null)
					exceptionList = new List<Exception>(exceptions);
				else
					exceptionList.AddRange(exceptions);
			}
		}

		/// <summary>
		/// Whether any of the exceptions have been handed-in.
		/// </summary>
		public bool Any { get { return exceptionList != null && exceptionList.Any(); } }

		/// <summary>
		/// Throws an exception if any of the added exceptions went unhandled.
		/// If one was added -and- forceAggregate is false, the single unhandled exception is thrown.
		/// If forceAggregate is true, or there are multiple unhandled exceptions, they are nested in an AggregateException and thrown (birds-nest).
		/// </summary>
		public void ThrowIfAny(bool forceAggregate = false)
		{
			if (Any)
			{
				// A single exception is rethrown as is, so callers catching its concrete type
				// still match it; throw resets its stack trace.
				if (!forceAggregate && exceptionList.Count == 1)
					throw exceptionList.First();

				// AggregateException keeps the added order in InnerExceptions.
				throw new AggregateException(exceptionList);
			}
		}

		#region Static

		/// <summary>
		/// Updates the reference to the aggregator (and creates one one if null).
		/// </summary>
		/// <param name="aggregator">reference to aggregator</param>
		/// <param name="exceptions">Handled or unhandled exceptions.</param>
		public static void Aggregate(ref Aggregator aggregator, params Exception[] exceptions)
		{
			// Through the ref, the caller's variable gets the new instance, so callers can start
			// from null and create lazily.
			if (aggregator == null)
				aggregator = new Aggregator();

			aggregator.Add(exceptions);
		}

		/// <summary>
		/// Whether any of the exceptions have been added.
		/// </summary>
		/// <param name="aggregator">The aggregator. Null safe.</param>
		/// <returns></returns>
		public static bool HasAny(Aggregator aggregator)
		{
			// Null or empty both give false.
			return aggregator?.Any == true;
		}

		/// <summary>
		/// Throws an exception if any of unhandled exceptions were added.
		/// If one was added, and forceAggregate is false, the one unhandled exception is thrown.
		/// If forceAggregate is true (or more than one was added), they are nested in an AggregateException and thrown.
		/// If no exception was added, or aggregator is null, nothing happens.
		/// </summary>
		/// <param name="aggregator">The aggregator. Null safe.</param>
		/// <param name="forceAggregate"></param>
		public static void ThrowIfAny(Aggregator aggregator, bool forceAggregate = false)
		{
			if (aggregator != null)
				aggregator.ThrowIfAny(forceAggregate);
		}

		#endregion Static
	}
}
