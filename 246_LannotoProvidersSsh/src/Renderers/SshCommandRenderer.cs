/*
 * Turns an SSH command into a details dictionary (command text, exit status, signal, output,
 * error) and writes it to an indented writer through DictionaryRenderer. Long text is truncated
 * and control characters are masked before rendering.
 */
using Lannoto.Common.Tracing.Formatters;
using Renci.SshNet;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text;

namespace Lannoto.Providers.Ssh.Renderers
{
    public sealed class SshCommandRenderer : IRenderer<SshCommand>
    {
        public uint Precedence => 200;

        private string MaskControlChars(string text)
        {
            StringBuilder builder = null;
            for (int i = 0; i < text.Length; i++)
                if (char.IsControl(text[i]) && text[i] != '\r' && text[i] != '\n' && text[i] != '\t')
                {
                    if (builder == null)
                    {
                        // The builder is created only at the first masked character, and the
                        // earlier characters are copied with their backslashes escaped.
                        builder = new StringBuilder("\\<");
                        builder.Append(text.Substring(0, i).Replace("\\", @"\\"));
                    }
                    builder.Append('\\');
                    if (text[i] <= 255)
                        builder.Append(((int)text[i]).ToString("X2"));
                    else
                    {
                        builder.Append('U');
                        builder.Append(((int)text[i]).ToString("X4"));
                    }
                }
                else if (builder != null)
                    builder.Append(text[i] == '\\' ? @"\\" : text[i].ToString());

            if (builder == null)
                return text;
            builder.Append("\\>");
            return builder.ToString();
        }

        public void Render(SshCommand cmd, IndentedTextWriter writer)
        {
            Dictionary<string, object> details = new Dictionary<string, object>();
            using (DictionaryRenderer renderer = new DictionaryRenderer())
            {
                details["CommandText"] = cmd.CommandText;
                if (cmd.ExitStatus.HasValue)
                    details.Add("ExitStatus", cmd.ExitStatus);
                RenderDetail("ExitSignal", cmd.ExitSignal);
                RenderDetail("Result", cmd.Result);
                RenderDetail("Error", cmd.Error);
                renderer.Render(details, writer);
            }

            // Null or empty text adds no key. Each key is added once, since Add throws on a
            // duplicate.
            void RenderDetail(string key, string text)
            {
                if (string.IsNullOrEmpty(text))
                    return;

                // Text longer than 10,000 characters keeps its first 10,000 on a new line,
                // followed by a marker with the full length.
                if (text.Length > 10000)
                    text = writer.NewLine + text.Substring(0, 10_000)
                        + string.Format("<<snip length={0}>>", text.Length);

                details.Add(key, MaskControlChars(text));
            }
        }
    }
}
