/*
 * Holds constant CSS class strings, each pairing an icon with a background colour, for every job
 * status shown in a grid.
 */
namespace Lannoto.Services.OffsiteServer.Library.Helpers {

    public static class Enum {

        public static class GridIcon {
            public const string JobSuccess = "fa-check bg-success";
            public const string JobError = "fa-warning bg-danger";
            public const string JobWarning = "fa-warning bg-warning";
            /// <summary>
            /// JobUnknown and JobInfo hold identical strings, so these two statuses render alike.
            /// </summary>
            public const string JobUnknown = "fa-warning bg-primary";
            public const string JobInfo = "fa-warning bg-primary";
        }
    }
}
