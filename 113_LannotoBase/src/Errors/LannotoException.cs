/*
 * Exception identified by a component name and a numeric code. Both are kept as fields and
 * encoded, with optional parameters, into the message.
 */
namespace Lannoto.Base.Errors
{
	using System;
	using System.Text;

	public class LannotoException : Exception
	{
		public readonly string Component;
		public readonly int Code;

		public LannotoException(string component, int code, Exception innerException, params string[] parameters) :
			base(GetExceptionMessage(component, code, parameters), innerException)
		{
			this.Component = component;
			this.Code = code;
		}

		public LannotoException(string component, int code, params string[] parameters) :
			this(component, code, null, parameters)
		{
		}

		public LannotoException(string component, int code, Exception innerException) :
			this(component, code, innerException, null)
		{
		}

		public LannotoException(string component, int code) :
			this(component, code, (Exception)null, null)
		{
		}

		public int CodeProp
		{
			get
			{
				return this.Code;
			}
		}

		/// <summary>
		/// Builds "ALTERR_", the component, "_" and the code padded to three digits, then "|^|"
		/// before each parameter. Component "Net", code 7 and parameters {"a","b"} give
		/// "ALTERR_Net_007|^|a|^|b".
		/// </summary>
		public static string GetExceptionMessage(string component, int code, string[] parameters)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("ALTERR_");
			builder.Append(component);
			builder.Append('_');
			builder.Append(code.ToString("D3"));
			if (parameters != null)
			{
				foreach (string parameter in parameters)
				{
					builder.Append("|^|");
					builder.Append(parameter);
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Can be applied only to enum declarations.
		/// </summary>
		[AttributeUsage(AttributeTargets.Enum)]
		public class ErrorCodesAttribute : Attribute
		{
		}
	}
}
