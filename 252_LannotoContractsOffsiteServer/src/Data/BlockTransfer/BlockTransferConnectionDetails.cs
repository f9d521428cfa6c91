/*
 * Holds the settings for one block transfer connection: the endpoint (address, port and channel
 * name), block size, thread count, buffer and message limits, and the open, close, send and
 * receive timeouts. The constructor gives every setting a default, and ToString writes them out
 * one per line for logging.
 */
using System;

namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{
  public class BlockTransferConnectionDetails
  {
    public string ServerAddress { get; set; }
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
      // 64 * 65536 is 4,194,304 bytes (4 MiB), the same value MaxBufferSize gets on the next line.
      MaxReceivedMessageSize = 64 * 65536;
      MaxBufferSize = 64 * 65536;
      // 32 * 65536 is 2,097,152 bytes (2 MiB), half of the 4 MiB message and buffer limits, so one
      // default block fits inside one message.
      BlockSize = 32 * 65536;
      Threads = 4;
      WcfChannelName = "LannotoBlockTransferService";
      Port = "35115";
      ServerAddress = "localhost";
      // All four channel timeouts default to five minutes, while MaxOutputDelay above defaults to
      // 30 seconds.
      OpenTimeout = new TimeSpan(0, 5, 0);
      CloseTimeout = new TimeSpan(0, 5, 0);
      SendTimeout = new TimeSpan(0, 5, 0);
      ReceiveTimeout = new TimeSpan(0, 5, 0);
    }

    public override string ToString()
    {
      string text = "--- BlockTransferConnectionDetails ---\r\n\r\n";
      try
      {
        text = text + "ServerAddress = " + ServerAddress + "\r\n";
        text = text + "Port = " + Port + "\r\n";
        text = text + "WcfChannelName = " + WcfChannelName + "\r\n";
        text = text + "Threads = " + Threads + "\r\n";
        text = text + "BlockSize = " + BlockSize + "\r\n";
        text = text + "MaxBufferSize = " + MaxBufferSize + "\r\n";
        text = text + "MaxReceivedMessageSize = " + MaxReceivedMessageSize + "\r\n";
        text = text + "ConnectionBufferSize = " + ConnectionBufferSize + "\r\n";
        // TimeSpan values print in their standard form, for example 00:00:30 for the default
        // delay.
        text = text + "MaxOutputDelay = " + MaxOutputDelay + "\r\n";
        text = text + "OpenTimeout = " + OpenTimeout + "\r\n";
        text = text + "CloseTimeout = " + CloseTimeout + "\r\n";
        text = text + "SendTimeout = " + SendTimeout + "\r\n";
        text = text + "ReceiveTimeout = " + ReceiveTimeout + "\r\n";
      }
      catch (Exception ex)
      {
        // If anything throws, the text built so far is dropped and only the exception message
        // comes back.
        return "\r\nCannot convert BlockTransferConnectionDetails to string: " + ex.Message;
      }

      return text + "\r\n\r\n";
    }
  }
}
