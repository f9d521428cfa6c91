using System;
using System.Linq;

namespace Lannoto.Base
{
    /// <summary>
    /// Size constants are powers of two rather than powers of ten; the format string is used by
    /// Deadline.ToString.
    /// </summary>
    public class Constants
    {
        public const Int32 Kilobyte = 1024; //1 kilobyte is 2^10 bytes
        public const Int32 Megabyte = 1024 * 1024; //1 megabyte is 2^20 bytes
        /// <summary>
        /// 2^30 still fits in Int32 (max 2^31 - 1), so Gigabyte stays Int32; multiplying it by an
        /// int can still overflow.
        /// </summary>
        public const Int32 Gigabyte = 1024 * 1024 * 1024; //1 gigabyte is 2^30 bytes
        /// <summary>
        /// Terabyte is Int64 because 2^40 exceeds Int32; the leading 1024L keeps the whole product
        /// in 64-bit arithmetic.
        /// </summary>
        public const Int64 Terabyte = 1024L * 1024 * 1024 * 1024; //1 terabyte is 2^40 bytes

        /// <summary>
        /// Reference: https://en.wikipedia.org/wiki/ISO_8601
        /// Format notes:
        /// 'yyyy' == Year
        /// 'MM'   == Month as a number from 01 to 12.
        /// 'dd'   == Day of the month, from 01 through 31
        /// 'T'    == literal 'T'
        /// 'HH'   == Hour as a number from 00 to 23 (24 hour clock)
        /// ':'    == Culture appropriate time separator, in this case literal ':'
        ///           Reference https://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.110).aspx
        /// 'mm'   == Minute as a number from 00 through 59
        /// 'ss'   == Second as a number from 00 through 59
        /// 'K'    == Returns "Z" for Kind values of either Local or Utc. If kind is Unspecified, e.g. a DateTimeOffset, returns RFC 822 time zone ( -/+hh:mm ).  RFC 822 requires no seconds in timezone info.
        /// </summary>                        
        public const string Iso8601DelimitedSecondsFormat = @"yyyy'-'MM'-'dd'T'HH':'mm':'ssK";
    }
}
