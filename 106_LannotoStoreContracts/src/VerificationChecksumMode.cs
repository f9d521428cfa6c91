/*
 * Combinable bit flags; for example PlainChecksum | TreatedChecksum equals 5, while Disabled is 0.
 */
using System;

namespace Lannoto.Store.Contracts
{
    [Flags]
    public enum VerificationChecksumMode
    {
        Disabled = 0,
        PlainChecksum = 1 << 0,
        CompressedChecksum = 1 << 1,
        TreatedChecksum = 1 << 2
    }
}
