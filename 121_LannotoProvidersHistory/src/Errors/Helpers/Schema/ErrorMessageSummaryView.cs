using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.History.Errors.Helpers.Schema
{
    /// <summary>
    /// Only the view name is defined here; its columns are not declared as FieldProperty
    /// values.
    /// </summary>
    public static class ErrorMessageSummaryView
    {
        public static string ViewName = nameof(ErrorMessageSummaryView);
    }
}
