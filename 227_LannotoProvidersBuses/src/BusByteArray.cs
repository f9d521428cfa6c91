/*
 * Sends a byte array, or null, as one frame whose flag header is zero for null and one otherwise,
 * so PullBytes can tell null apart from an empty array.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;

namespace Lannoto.Providers.Buses
{
    public class BusByteArray : Bus
    {
        public BusByteArray(string name, Bus innerBus, ILogProvider logger = null)
            : base(name, innerBus, logger)
        {
        }
        public void PushBytes(byte[] bytes)
        {
            TxFrame txFrame;
            try
            {
                if (bytes == null)
                {
                    txFrame = new TxFrame(noBytes);
                    txFrame.AddHeader(zeroBytes);
                }
                else
                {
                    txFrame = new TxFrame(bytes);
                    txFrame.AddHeader(oneBytes);
                }
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
            // Push sits outside the try, so its failures reach the caller without this method's
            // Dispose call.
            Push(txFrame);
        }
        public byte[] PullBytes()
        {
            RxFrame rxFrame = Pull();
            try
            {
                // A zero flag returns null; otherwise every byte after the flag is the payload, so
                // an empty pushed array comes back as a zero-length array.
                if (Compact.ReadUInt64(rxFrame.Stream) == 0uL)
                {
                    return null;
                }
                byte[] bytes = new byte[rxFrame.Stream.Length - rxFrame.Stream.Position];
                rxFrame.Stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }
    }
}
