/*
 * Configuration error type tagged with the component name "CFG". Every constructor funnels into
 * the first one, which passes the code as an int to LannotoException and keeps it in ErrorCode.
 */
using Lannoto.Base.Errors;

namespace Lannoto.Providers.Deduplication.Errors {
    public class ConfigurationException : LannotoException {
        public const string ComponentName = "CFG";
        public ConfigurationException.Codes ErrorCode;

        public ConfigurationException(
            ConfigurationException.Codes code,
            System.Exception innerException,
            params string[] parameters)
            : base(ComponentName, (int) code, innerException, parameters) {
            this.ErrorCode = code;
        }

        /// <summary>
        /// The shorter overloads pass null for whichever of inner exception or parameters they
        /// omit; the casts pick the intended overload.
        /// </summary>
        public ConfigurationException(ConfigurationException.Codes code, params string[] parameters)
            : this(code, (System.Exception) null, parameters) {
        }

        public ConfigurationException(ConfigurationException.Codes code, System.Exception innerException)
            : this(code, innerException, (string[]) null) {
        }

        public ConfigurationException(ConfigurationException.Codes code)
            : this(code, (System.Exception) null, (string[]) null) {
        }

        /// <summary>
        /// Values are explicit and start at 1, because they are passed on as numeric error codes.
        /// </summary>
        [LannotoException.ErrorCodes]
        public enum Codes {
            ErrorInOverrideFile = 1,
            InvalidSettingValue = 2,
            Param1MustBeLessThanOrEqualToParam2 = 3,
            Param1MustBeGreaterThanOrEqualToParam2 = 4,
            ParamNotAPowerOfN = 5,
            ParamMustBeGreaterThanOrEqualToValue = 6,
            ParamNotInRange = 7,
        }
    }
}
