/*
 * Wraps MessagePack-CSharp with two fixed option sets. One is the standard resolver that also
 * handles private members; the other is the same with LZ4 block compression. The boolean flag
 * chooses between them for both writing and reading, so readers pass the flag that matches how the
 * data was written.
 */
using System.IO;
using System.Threading;
using MessagePack;
using MessagePack.Resolvers;

namespace Lannoto.Store.Utils
{
    public static class MessagePackSerializer
    {
        private static readonly MessagePackSerializerOptions _optionsWithNoCompression =
            MessagePackSerializerOptions.Standard.WithResolver(StandardResolverAllowPrivate.Instance);
        /// <summary>
        /// Derived from the uncompressed options, so both sets resolve types the same way.
        /// </summary>
        private static readonly MessagePackSerializerOptions _optionsWithCompression =
            _optionsWithNoCompression.WithCompression(MessagePackCompression.Lz4Block);

        public static byte[] Serialize<T>(T value, bool compress = false)
        {
            var options = compress ? _optionsWithCompression : _optionsWithNoCompression;

            return MessagePack.MessagePackSerializer.Serialize(value, options, CancellationToken.None);
        }

        public static void Serialize<T>(T value, Stream dst, bool compress = false)
        {
            var options = compress ? _optionsWithCompression : _optionsWithNoCompression;

            MessagePack.MessagePackSerializer.Serialize(dst, value, options, CancellationToken.None);
        }

        public static T Deserialize<T>(byte[] value, bool decompress = false)
        {
            var options = decompress ? _optionsWithCompression : _optionsWithNoCompression;

            return MessagePack.MessagePackSerializer.Deserialize<T>(value, options, CancellationToken.None);
        }

        public static T Deserialize<T>(Stream value, bool decompress = false)
        {
            var options = decompress ? _optionsWithCompression : _optionsWithNoCompression;

            return MessagePack.MessagePackSerializer.Deserialize<T>(value, options, CancellationToken.None);
        }
    }
}
