using System;

namespace Lannoto.Store.Kernel {
    public ref partial struct MemReader {
        /// <summary>
        /// The unread rest of the buffer, from Position on.
        /// </summary>
        private ReadOnlySpan<byte> Slice =>
            this.Buffer.Slice(this._position);
    }
}
