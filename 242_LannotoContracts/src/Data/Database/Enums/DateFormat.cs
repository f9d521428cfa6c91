/*
 * Date formats for queries; day, month and year digits is the only one.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum DateFormat
    {
        DayMonthYearDigits
    }
}
