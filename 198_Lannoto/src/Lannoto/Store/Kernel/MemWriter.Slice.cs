using System;

namespace Lannoto.Store.Kernel {
    public ref partial struct MemWriter {
        /// <summary>
        /// The unwritten rest of the buffer, from Position on.
        /// </summary>
        private Span<byte> Slice =>
            this.Buffer.Slice(this._position);
    }
}
