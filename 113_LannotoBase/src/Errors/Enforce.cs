/*
 * Throws a plain Exception with the given message when a condition fails. The second overload
 * checks only when preliminaryCondition is true.
 */
namespace Lannoto.Base.Errors
{
	using System;

	public static class Enforce
	{
		public static void Condition(bool condition, string message)
		{
			if (!condition)
			{
				throw new Exception(message);
			}
		}

		public static void Condition(bool preliminaryCondition, bool condition, string message)
		{
			if (!preliminaryCondition)
			{
				return;
			}

			if (!condition)
			{
				throw new Exception(message);
			}
		}
	}
}
