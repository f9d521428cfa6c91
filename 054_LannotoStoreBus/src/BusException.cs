/*
 * Wraps a failure under its original message so Bus.Dispose can save it and rethrow it.
 */
using System;

namespace Lannoto.Store.Bus {
	public class BusException : Exception {
		public BusException(Exception innerException) : base(innerException.Message, innerException) { }
	}
}
