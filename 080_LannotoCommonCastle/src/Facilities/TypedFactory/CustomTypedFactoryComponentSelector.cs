/*
 * A typed-factory component selector that gets the component name for each factory method call
 * from a supplied function. Whenever that function returns null, it falls back to the base naming.
 * The ForEnum helpers build such a selector from an enum argument: a factory method named Get...
 * with exactly one matching argument maps to a name made from the rest of the method name and the
 * enum value.
 */
using System;
using System.Linq;
using System.Reflection;
using Castle.Core;
using Castle.Facilities.TypedFactory;

namespace Lannoto.Common.Castle.Facilities.TypedFactory
{
	public class CustomTypedFactoryComponentSelector : DefaultTypedFactoryComponentSelector
	{
		private readonly Func<MethodInfo, object[], string> getComponentName;

		/// <summary>
		/// Re-declared with new so that callers can set the base class flag through this type.
		/// </summary>
		public new bool FallbackToResolveByTypeIfNameNotFound
		{
			get { return base.FallbackToResolveByTypeIfNameNotFound; }
			set { base.FallbackToResolveByTypeIfNameNotFound = value; }
		}

		public new bool GetMethodsResolveByName
		{
			get { return base.GetMethodsResolveByName; }
			set { base.GetMethodsResolveByName = value; }
		}

		public CustomTypedFactoryComponentSelector(string componentName) : this((method, arguments) => componentName)
		{ }

		public CustomTypedFactoryComponentSelector(Func<MethodInfo, object[], string> getComponentName)
		{
			if (getComponentName == null)
			{
				throw new ArgumentNullException(nameof(getComponentName));
			}

			this.getComponentName = getComponentName;
		}

		protected override string GetComponentName(MethodInfo method, object[] arguments)
		{
			return getComponentName(method, arguments) ?? base.GetComponentName(method, arguments);
		}

		public static string GetComponentNameForEnum<TEnum>(MethodInfo method, object[] arguments)
		{
			string componentName = null;
			TEnum[] args = arguments?.OfType<TEnum>().ToArray();

			// Example: a method GetParser called with Format.Json gives "Parser-Json". Zero or two
			// enum arguments, or a method name that does not start with Get in any casing, leave
			// the name null.
			if (args != null && args.Length == 1 && method.Name.StartsWith("Get", StringComparison.OrdinalIgnoreCase))
			{
				componentName = $"{method.Name.Substring("Get".Length)}{'-'}{args[0]}";
			}

			return componentName;
		}

		public static CustomTypedFactoryComponentSelector ForEnum<TEnum>() where TEnum : struct, IConvertible
		{
			// The struct and IConvertible constraints still admit types that are not enums, such
			// as int, so the enum check is made at run time.
			if (!typeof(TEnum).IsEnum)
			{
				throw new ArgumentException($"{typeof(TEnum).FullName} is not an enumeration");
			}

			return new CustomTypedFactoryComponentSelector(GetComponentNameForEnum<TEnum>);
		}

		public static string GetComponentNameForEnum<TSource, TEnum>(MethodInfo method, object[] arguments, Func<TSource, TEnum> resultSelector)
		{
			string componentName = null;
			// Only arguments of type TSource count, and each is mapped through resultSelector
			// before the single-value check.
			TEnum[] args = arguments?.OfType<TSource>().Select(arg => resultSelector(arg)).ToArray();

			if (args != null && args.Length == 1 && method.Name.StartsWith("Get", StringComparison.OrdinalIgnoreCase))
			{
				componentName = $"{method.Name.Substring("Get".Length)}{'-'}{args[0]}";
			}

			return componentName;
		}

		public static CustomTypedFactoryComponentSelector ForEnum<TSource, TEnum>(Func<TSource, TEnum> resultSelector) where TEnum : struct, IConvertible
		{
			if (!typeof(TEnum).IsEnum)
			{
				throw new ArgumentException($"{typeof(TEnum).FullName} is not an enumeration");
			}

			return new CustomTypedFactoryComponentSelector((method, args) => GetComponentNameForEnum(method, args, resultSelector));
		}
	}
}
