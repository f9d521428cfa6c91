/*
 * Defines the wrapper's exception hierarchy, with EswException as the root and narrower types for
 * failures in folder creation, item creation, mailbox matching, directory access, mailbox lookup
 * and XML parsing. EswBadDestinationException, EswBadItemException and
 * EswExportToMailboxRootException derive from EswCreateItemException, so a single catch of that
 * type covers all three. Each class only forwards the usual three constructors to its base class.
 */
using System;
namespace eswrapper
{
	[Serializable]
	public class EswException : Exception
	{
		/// <summary>
		/// Message and inner exception go straight to System.Exception, so Message is what
		/// Diagnostics stores as the error text.
		/// </summary>
		public EswException() { }
		public EswException(string message) : base(message) { }
		public EswException(string message, Exception innerException) : base(message, innerException) { }
	}

	/**************************************************************/
	[Serializable]
	public class EswCreateFolderException : EswException
	{
		/// <summary>
		/// Forwards to EswException, so folder creation failures are caught by any EswException
		/// handler.
		/// </summary>
		public EswCreateFolderException() { }
		public EswCreateFolderException(string message) : base(message) { }
		public EswCreateFolderException(string message, Exception innerException) : base(message, innerException) { }
	}

	/**************************************************************/
	[Serializable]
	public class EswCreateItemException : EswException
	{
		/// <summary>
		/// A catch of this type also receives the bad destination, bad item and export-to-root
		/// exceptions declared below.
		/// </summary>
		public EswCreateItemException() { }
		public EswCreateItemException(string message) : base(message) { }
		public EswCreateItemException(string message, Exception innerException) : base(message, innerException) { }
	}

	/**************************************************************/
	[Serializable]
	public class EswBadDestinationException : EswCreateItemException
	{
		/// <summary>
		/// Passing the original exception as innerException keeps its stack trace available to
		/// Logger.WriteError callers.
		/// </summary>
		public EswBadDestinationException() { }
		public EswBadDestinationException(string message) : base(message) { }
		public EswBadDestinationException(string message, Exception innerException) : base(message, innerException) { }
	}

	/**************************************************************/
	[Serializable]
	public class EswBadItemException : EswCreateItemException
	{
		public EswBadItemException() { }
		public EswBadItemException(string message) : base(message) { }
		public EswBadItemException(string message, Exception innerException) : base(message, innerException) { }
	}

	/**************************************************************/
	[Serializable]
	public class EswMailboxMismatchException : EswException
	{
		/// <summary>
		/// Forwards to EswException without adding state, so handlers can tell it apart only by its
		/// type.
		/// </summary>
		public EswMailboxMismatchException() { }
		public EswMailboxMismatchException(string message) : base(message) { }
		public EswMailboxMismatchException(string message, Exception innerException) : base(message, innerException) { }
	}

	/**************************************************************/
	public class EswADException : EswException
	{
		/// <summary>
		/// Diagnostics catches this type before EswException, and it is the only failure that
		/// clears the AD connection flag.
		/// </summary>
		public EswADException() { }
		public EswADException(string message) : base(message) { }
		public EswADException(string message, Exception innerException) : base(message, innerException) { }
    }
	/***************************************************************/
	[Serializable]
	public class EswFindMailboxException : EswException
    {
        /// <summary>
        /// Diagnostics throws this when the directory search finds no user for the mailbox GUID.
        /// </summary>
        public EswFindMailboxException() { }
        public EswFindMailboxException(string message) : base(message) { }
        public EswFindMailboxException(string message, Exception innerException) : base(message, innerException) { }
    }

	/********************************************************************/
	[Serializable]
	public class EswBadXMLException : EswException
    {
        public EswBadXMLException() { }
        public EswBadXMLException(string message) : base(message) { }
        public EswBadXMLException(string message, Exception innerException) : base(message, innerException) { }
    }
	/*******************************************************************/
	[Serializable]
	public class EswExportToMailboxRootException : EswCreateItemException
	{
		/// <summary>
		/// Derives from EswCreateItemException, so item creation handlers catch it as well.
		/// </summary>
		public EswExportToMailboxRootException() { }
		public EswExportToMailboxRootException(string message) : base(message) { }
		public EswExportToMailboxRootException(string message, Exception innerException) : base(message, innerException) { }
	}

}
