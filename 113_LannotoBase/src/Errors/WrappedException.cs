/*
 * Wrap, Unwrap and ReferenceEquals add a wrapper layer only once and look through wrappers when
 * exceptions are compared.
 */
namespace Lannoto.Base.Errors
{
	using System;

	/// <summary>
	/// Takes the inner exception's message and marks itself through the "LannotoHide" data entry.
	/// </summary>
	public class WrappedException : Exception
	{
		public WrappedException(Exception innerException)
			: base(innerException != null ? innerException.Message : null, innerException)
		{
			this.Data["LannotoHide"] = true;
		}

		public static WrappedException Wrap(Exception ex)
		{
			if (ex == null)
			{
				return null;
			}

			WrappedException wex = ex as WrappedException;
			if (wex != null)
			{
				return wex;
			}

			return new WrappedException(ex);
		}

		/// <summary>
		/// Strips every wrapper layer, so an aggregate unwraps to its first inner exception. A
		/// wrapper with no inner exception unwraps to null.
		/// </summary>
		public static Exception Unwrap(Exception ex)
		{
			if (ex == null)
			{
				return null;
			}

			WrappedException wex = ex as WrappedException;
			if (wex != null)
			{
				return Unwrap(wex.InnerException);
			}

			return ex;
		}

		/// <summary>
		/// True when both unwrap to the same instance. This hides object.ReferenceEquals for
		/// unqualified calls in this class and its subclasses.
		/// </summary>
		public static bool ReferenceEquals(Exception ex1, Exception ex2)
		{
			return Unwrap(ex1) == Unwrap(ex2);
		}
	}
}
