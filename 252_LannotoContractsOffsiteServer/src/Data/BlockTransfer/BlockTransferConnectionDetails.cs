/*
 * Holds the connection settings for block transfer: server address, port, channel name, thread
 * count, block and buffer sizes, and timeouts. The constructor gives every property a default, so
 * a new instance works as is and callers change only what differs. ToString writes each setting on
 * its own CRLF-terminated line.
 */
using System;

namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{
  public class BlockTransferConnectionDetails
  {
    public string ServerAddress { get; set; }
    /// <summary>
    /// Port is kept as text, so nothing here checks that it is numeric or in range.
    /// </summary>
    public string Port { get; set; }
    public string WcfChannelName { get; set; }
    public int BlockSize { get; set; }
    public int Threads { get; set; }
    public int MaxBufferSize { get; set; }
    public long MaxReceivedMessageSize { get; set; }

    public int ConnectionBufferSize { get; set; }

    public TimeSpan MaxOutputDelay { get; set; }


    public TimeSpan OpenTimeout { get; set; }
    public TimeSpan CloseTimeout { get; set; }
    public TimeSpan SendTimeout { get; set; }
    public TimeSpan ReceiveTimeout { get; set; }

    public BlockTransferConnectionDetails()
    {
      MaxOutputDelay = new TimeSpan(0, 0, 30);
      ConnectionBufferSize = 256192;
      // 64 * 65536 = 4,194,304 bytes, the same as the MaxBufferSize default.
      MaxReceivedMessageSize = 64 * 65536;
      MaxBufferSize = 64 * 65536;
      // The default block of 32 * 65536 = 2,097,152 bytes is half the default buffer and message
      // limits.
      BlockSize = 32 * 65536;
      Threads = 4;
      WcfChannelName = "LannotoBlockTransferService";
      Port = "35115";
      ServerAddress = "localhost";
      // All four timeouts default to five minutes (0 h, 5 min, 0 s).
      OpenTimeout = new TimeSpan(0, 5, 0);
      CloseTimeout = new TimeSpan(0, 5, 0);
      SendTimeout = new TimeSpan(0, 5, 0);
      ReceiveTimeout = new TimeSpan(0, 5, 0);
    }

    public override string ToString()
    {
      string description = "--- BlockTransferConnectionDetails ---\r\n\r\n";
      try
      {
        // A null string property is concatenated as an empty string, so it prints as a blank
        // value.
        description = description + "ServerAddress = " + ServerAddress + "\r\n";
        description = description + "Port = " + Port + "\r\n";
        description = description + "WcfChannelName = " + WcfChannelName + "\r\n";
        description = description + "Threads = " + Threads + "\r\n";
        description = description + "BlockSize = " + BlockSize + "\r\n";
        description = description + "MaxBufferSize = " + MaxBufferSize + "\r\n";
        description = description + "MaxReceivedMessageSize = " + MaxReceivedMessageSize + "\r\n";
        description = description + "ConnectionBufferSize = " + ConnectionBufferSize + "\r\n";
        description = description + "MaxOutputDelay = " + MaxOutputDelay + "\r\n";
        description = description + "OpenTimeout = " + OpenTimeout + "\r\n";
        description = description + "CloseTimeout = " + CloseTimeout + "\r\n";
        description = description + "SendTimeout = " + SendTimeout + "\r\n";
        description = description + "ReceiveTimeout = " + ReceiveTimeout + "\r\n";
      }
      catch (Exception ex)
      {
        // If formatting throws, the method returns this error line instead of passing the
        // exception on.
        return "\r\nCannot convert BlockTransferConnectionDetails to string: " + ex.Message;
      }

      return description + "\r\n\r\n";
    }
  }
}
