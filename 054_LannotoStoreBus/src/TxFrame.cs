/*
 * Builds one outgoing frame: the constructor checks the payload size, AddHeader collects headers,
 * and the first RawData read assembles a length prefix, the headers and the payload into one
 * array. Assembly runs once under a lock and stores the result in payload, so later reads return
 * the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Store.Bus
{
  public class TxFrame
  {
    private byte[] payload;
    private object lockobj = new object();
    private List<byte[]> headers = new List<byte[]>();

    public void AddHeader(byte[] header)
    {
      headers.Add(header);
    }

    public byte[] RawData
    {
      get { return Assemble().payload; }
    }

    private TxFrame Assemble()
    {
      lock (lockobj)
      {
        //If we have already assembled there is no data left to get
        if (headers == null) return this;

        // The prefix counts headers and payload only, not its own bytes.
        int frameLength = FrameLength;
        byte[] lengthBytes = Compact.GetCompactBytes((ulong)frameLength);
        byte[] bytes = new byte[frameLength + lengthBytes.Length];

        Buffer.BlockCopy(lengthBytes, 0, bytes, 0, lengthBytes.Length);
        int pos = lengthBytes.Length;
        // Headers go out last-added first: AddHeader(a) then AddHeader(b) yields prefix, b, a,
        // payload.
        for (int i = headers.Count - 1; i >= 0; i--)
        {
          byte[] header = headers[i];
          Buffer.BlockCopy(header, 0, bytes, pos, header.Length);
          pos += header.Length;
        }
        Buffer.BlockCopy(payload, 0, bytes, pos, payload.Length);
        // Null headers marks the frame as assembled, so AddHeader must come before the first
        // RawData read.
        headers = null;
        payload = bytes;
        return this;
      }
    }

    private int FrameLength
    {
      get
      {
        int length = payload.Length;
        for (int i = headers.Count, n = 0; n < i; n++)
          length += headers[n].Length;
        return length;
      }
    }

    public TxFrame(byte[] payload, int maxPayloadLength)
    {
      if (payload == null) throw new ArgumentNullException("payload");
      if (payload.Length > maxPayloadLength) throw new ArgumentOutOfRangeException("payload");
      this.payload = payload;
    }

  }
}
