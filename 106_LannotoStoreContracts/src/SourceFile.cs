/*
 * Serializable record of a source file's id, name and size, which can also be written to and read
 * from a binary stream. WriteTo writes Id, Size and then Filename, and ReadFrom must read them
 * back in that same order; CreateFrom builds a new instance and fills it from the reader.
 */
using System.IO;
using Lannoto.Common.Tracing.Formatters;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class SourceFile : IRenderableAsProperties
    {
        [DataMember]
        public long Id;

        [DataMember]
        public string Filename;

        [DataMember]
        public long Size;

        public void WriteTo(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Size);
            // BinaryWriter writes the string with a length prefix, which ReadString relies on to
            // know how many bytes to read.
            writer.Write(Filename);
        }

        public void ReadFrom(BinaryReader reader)
        {
            Id = reader.ReadInt64();
            Size = reader.ReadInt64();
            Filename = reader.ReadString();
        }

        public static SourceFile CreateFrom(BinaryReader reader)
        {
            var result = new SourceFile();
            result.ReadFrom(reader);
            return result;
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(Id), Id);
            props.Add(nameof(Filename), Filename);
            props.Add(nameof(Size), Size);
        }
    }
}
