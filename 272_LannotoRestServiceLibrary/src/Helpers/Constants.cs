/*
 * Holds a shared timestamp format with hyphen-separated fields, a 24-hour clock and the year
 * first.
 */
namespace Lannoto.RestService.Library.Helpers {
    public static class Constants {
        public const string TransmissionDateFormat = "yyyy-MM-dd-HH-mm-ss";
    }
}
