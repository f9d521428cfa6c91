/*
 * Holds the lists of version timestamps to keep and to delete, and writes both to an indented text
 * writer for tracing, delete list first.
 */
namespace Lannoto.Store.Contracts
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Globalization;

    using Common.Tracing.Formatters;

    public class RetentionVersions : IRenderable
    {
        public IList<DateTime> KeepVersionList;
        public IList<DateTime> DeleteVersionList;

        public RetentionVersions Clone()
        {
            // Copies each list into a new List, so the clone's lists can change independently; a
            // null list throws from the List constructor.
            return new RetentionVersions
            {
                DeleteVersionList = new List<DateTime>(this.DeleteVersionList),
                KeepVersionList = new List<DateTime>(this.KeepVersionList)
            };
        }

        private static void RenderTo(IndentedTextWriter writer, string name, IList<DateTime> list)
        {
            if (list == null)
            {
                writer.WriteLine(name + " is null");
            }
            else
            {
                // The name is left-aligned in 17 characters and the count right-aligned in 3, e.g.
                // "KeepVersionList  :   2", followed by one indented line per timestamp.
                writer.WriteLine(FormattableString.Invariant($"{name,-17}: {list.Count,3}"));
                writer.Indent++;
                foreach (DateTime item in list)
                {
                    writer.WriteLine(item.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK ddd", CultureInfo.InvariantCulture));
                }
                writer.Indent--;
            }
        }

        public void RenderTo(IndentedTextWriter writer)
        {
            writer.WriteLine();
            writer.Indent++;
            RenderTo(writer, nameof(DeleteVersionList), DeleteVersionList);
            RenderTo(writer, nameof(KeepVersionList), KeepVersionList);
            writer.Indent--;
        }
    }
}
