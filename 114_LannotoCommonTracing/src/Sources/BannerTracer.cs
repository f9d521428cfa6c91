/*
 * Formats text lines into a boxed banner and sends it as one trace message through an
 * ITraceSource. The box is sized from the longest line and built as border, blank row, one
 * centered row per line, blank row, border. The single-string overload wraps its text in a
 * one-element array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lannoto.Common.Tracing.Sources {
    public static class BannerTracer {
        /// <summary>
        /// Writes width characters in total: two end characters around width - 2 middle ones.
        /// </summary>
        private static void AddPlank(StringBuilder builder, int width, char endChar='+', char midChar='-') {
            builder.Append(endChar);
            builder.Append(midChar, width - 2);
            builder.Append(endChar);
            builder.AppendLine();
        }
        private static void AddHollowPlank(StringBuilder builder, int width) => AddPlank(builder, width, '|', ' ');        

        /// <summary>
        /// Odd leftover space goes to the right. For example, width 45 and a 4-character line give
        /// 19 spaces on the left and 20 on the right, so every row is width characters wide.
        /// </summary>
        private static void AddCentered(StringBuilder builder, string text, int width) {
            builder.Append('|');
            var leftover = (width - text.Length - 2);
            builder.Append(' ', leftover / 2);
            builder.Append(text);
            builder.Append(' ', (width - text.Length - 1) / 2);
            builder.Append('|');
            builder.AppendLine();
        }

        public static void Banner(this ITraceSource source, IEnumerable<string> bannerLines, object caller, TraceLevel level = TraceLevel.Info, [System.Runtime.CompilerServices.CallerMemberName] string memberName = null) {
            // A longest line of 5 gives width 45; an empty sequence makes Max throw.
            var width = bannerLines.Max(line => line.Length) + 40;

            var builder = new StringBuilder();
            builder.AppendLine();
            builder.AppendLine();
            AddPlank(builder, width, '+', '-');
            AddHollowPlank(builder, width);
            foreach (var line in bannerLines)
                AddCentered(builder, line, width);
            AddHollowPlank(builder, width);
            AddPlank(builder, width, '+', '-');
            builder.AppendLine();
            source.Trace(level, builder.ToString(), null, null, caller, memberName);
        }
        /// <summary>
        /// memberName is passed on explicitly; otherwise CallerMemberName would record Banner
        /// instead of the original caller.
        /// </summary>
        public static void Banner(this ITraceSource source, string banner, object caller, TraceLevel level = TraceLevel.Info, [System.Runtime.CompilerServices.CallerMemberName] string memberName = null) => source.Banner(new[] { banner }, caller, level, memberName);
    }
}
