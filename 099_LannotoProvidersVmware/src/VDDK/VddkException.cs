/*
 * Exception subtype whose three constructors pass an optional message and inner exception
 * unchanged to Exception.
 */
using System;

namespace Lannoto.Providers.Vmware.VDDK
{
  public class VddkException : Exception
  {
    public VddkException() :
      base() { }

    public VddkException(string Message) :
      base(Message)
    { }

    public VddkException(string Message, Exception innerException) :
      base(Message, innerException)
    { }
  }
}
