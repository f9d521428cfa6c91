/*
 * A serializable error report made of ordered items, each holding a code, its parameters and a
 * flag marking system errors as opposed to product errors. BuildFromException walks an exception
 * and its inner exceptions, adding at most one item per level. A coded message starting with
 * ALTERR_ is split into code and parameters; any other message is kept as a system error only when
 * its type passes CanExceptionBeDisplayed. AddTopLevelItem puts a product code in front and flags
 * it as the top item. Clone deep-copies the items so the copy can be edited alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Messages
{
	[DataContract]
	public class ErrorMessage : IComparable<ErrorMessage>
	{
		#region Serialized Properties

		[DataMember]
		public string Guid { get; set; }

		[DataMember]
		public string VmGuid { get; set; }

		[DataMember]
		public string HostGuid { get; set; }

		[DataMember]
		public string HostName { get; set; }

		[DataMember]
		public string ClusterGuid { get; set; }

		[DataMember]
		public string VmName { get; set; }

		[DataMember]
		public string ErrorGroupGuid { get; set; }

		[DataMember]
		public DateTime ErrorTime { get; set; }

		[DataMember]
		public string ErrorTimeTz { get; set; }

		[DataMember]
		public int ErrorTimeOffset { get; set; }

		[DataMember]
		public string JobId { get; set; }

		[DataMember]
		public List<ErrorMessageItem> Items { get; set; }
		
		[DataMember]
		public ErrorMessageOperationType OperationType { get; set; }

		[DataMember]
		public bool VssError { get; set; }

		[DataMember]
		public bool VssAgentError { get; set; }

		[DataMember]
		public ErrorMessageSeverity Severity { get; set; }

		[DataMember]
		public bool HidePopup { get; set; }

		[DataMember]
		public bool ShareUnavailable { get; set; }

		[DataMember]
		public ErrorMessageBackupType ErrorMessageBackupType { get; set; }

		[DataMember]
		public ErrorMessageExtraDetailType ErrorMessageExtraDetailType { get; set; }

		[DataMember]
		public string BackupLocationId { get; set; }

		#endregion Serialized Properties

		/// <summary>
		/// Guid and JobId start as empty strings, and ErrorTime starts as local DateTime.Now rather
		/// than UTC.
		/// </summary>
		public ErrorMessage()
		{
			Guid = "";			
			ErrorTime = DateTime.Now;
			JobId = "";			
			OperationType = ErrorMessageOperationType.Default;
			Items = new List<ErrorMessageItem>();
			VssError = false;
			VssAgentError = false;
			Severity = ErrorMessageSeverity.Error;
			HidePopup = false;
			ShareUnavailable = false;
			this.ErrorMessageBackupType = Contracts.Data.Messages.ErrorMessageBackupType.Unknown;
			this.ErrorMessageExtraDetailType = ErrorMessageExtraDetailType.None;
		}

		/// <summary>
		/// Recurses once per InnerException until it reaches null, so items appear outermost first,
		/// and each level sets ErrorTime and JobId again to the same values. A null ex still
		/// records the time and job id but adds no item.
		/// </summary>
		public void BuildFromException(DateTime errorTime, Exception ex, string jobId = "")
		{
			this.ErrorTime = errorTime;
			this.JobId = jobId;
			if (ex == null)
			{
				return;
			}

			string message;
			bool systemError = false;

			List<string> items = new List<string>();

			bool hide = false;

			try
			{
				// An exception can opt out of display by carrying a bool under "LannotoHide" in
				// its Data; any failure reading it is ignored and the exception is shown.
				var hideOverRide = ex.Data["LannotoHide"] as bool?;
				if (hideOverRide != null) hide = hideOverRide.GetValueOrDefault();
			}
			catch
			{
				// ignored
			}

			// A hidden exception adds no item, but its inner exceptions are still walked.
			if (hide)
			{
				
				message = null;
			}
			else if (ex.Message.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
			{
				// The prefix check ignores case. The message is split on the |^| separator with
				// empty pieces dropped: "ALTERR_X|^|vm1|^|host2" gives code "ALTERR_X" with
				// parameters vm1 and host2. These items are not flagged as system errors.
				string[] parts = ex.Message.Split(new string[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries);

				switch (parts.Length)
				{
					case 0:
						message = ex.Message;
						break;

					case 1:
						message = parts[0];
						break;

					default:
						message = parts[0];
						for (var i = 1; i < parts.Length; i++)
						{
							items.Add(parts[i]);
						}
						break;
				}
			}
			else if (CanExceptionBeDisplayed(ex))
			{
				// A displayable exception keeps its raw message, flagged as a system error, with
				// an empty parameter list.
				systemError = true;
				message = ex.Message;
			}
			else
			{
				// Exceptions of the excluded types add nothing at this level, though the recursion
				// below still visits their inner exceptions.
				message = null;
			}

			if (message != null)
			{
				Items.Add(new ErrorMessageItem(message, systemError, items));
			}

			BuildFromException(errorTime, ex.InnerException, JobId);

		}

		/// <summary>
		/// Uses is checks, so derived types are excluded too. ArgumentNullException,
		/// DivideByZeroException and ObjectDisposedException all return false, while an IOException
		/// returns true.
		/// </summary>
		public static bool CanExceptionBeDisplayed(Exception ex)
		{
			return !(ex is ArgumentException)
				&& !(ex is ArithmeticException)
				&& !(ex is DbException)
				&& !(ex is FormatException)
				&& !(ex is InvalidOperationException)
				&& !(ex is NotImplementedException)
				&& !(ex is NotSupportedException)
				&& !(ex is NullReferenceException);
		}

		/// <summary>
		/// True when any item is not flagged as a system error, such as items from ALTERR_ messages
		/// or AddTopLevelItem. An empty list gives false.
		/// </summary>
		public bool ContainsLannotoErrors
		{
			get
			{
				return Items.Any(item => !item.SystemError);
			}
		}

		public void AddItemRange(IEnumerable<ErrorMessageItem> items)
		{
			this.Items.AddRange(items);
		}

		/// <summary>
		/// Clears TopLevelItem on every existing item and inserts the new item at index 0, so right
		/// after the call it is the only flagged item and is listed first. OperationType changes
		/// only when a value other than Default is passed.
		/// </summary>
		public void AddTopLevelItem(
			string errorCode,
			ErrorMessageOperationType operationType = ErrorMessageOperationType.Default,
			List<string> errorParameters = null)
		{
			var toAdd = new ErrorMessageItem(errorCode, false, errorParameters);

			foreach (var item in Items)
			{
				if (item.TopLevelItem)
				{
					item.TopLevelItem = false;
				}
			}

			toAdd.TopLevelItem = true;
			Items.Insert(0, toAdd);

			if (operationType != ErrorMessageOperationType.Default)
			{
				this.OperationType = operationType;
			}
		}

		/// <summary>
		/// Orders by ErrorTime alone, and other must not be null.
		/// </summary>
		public int CompareTo(ErrorMessage other)
		{
			if (ErrorTime > other.ErrorTime)
				return 1;

			if (ErrorTime < other.ErrorTime)
				return -1;

			return 0;
		}

		/// <summary>
		/// Items are cloned one by one, each with its own copy of its parameter list, while the
		/// other values are assigned as they are.
		/// </summary>
		public ErrorMessage Clone()
		{
			var clone = new ErrorMessage()
			{
				Guid = this.Guid,
				VmGuid = this.VmGuid,
				VmName = this.VmName,
				HostGuid = this.HostGuid,
				HostName = this.HostName,
				ErrorGroupGuid = this.ErrorGroupGuid,
				ErrorTime = this.ErrorTime,
				JobId = this.JobId,
				OperationType = this.OperationType,
				VssError = this.VssError,
				VssAgentError = this.VssAgentError,
				Severity = this.Severity,
				HidePopup = this.HidePopup,
				BackupLocationId = this.BackupLocationId,
				ErrorMessageExtraDetailType = this.ErrorMessageExtraDetailType,
				ClusterGuid = this.ClusterGuid,
				ErrorTimeOffset = this.ErrorTimeOffset,
				ErrorTimeTz = this.ErrorTimeTz,
				ShareUnavailable = this.ShareUnavailable,
				ErrorMessageBackupType = this.ErrorMessageBackupType
			};

			foreach (var item in this.Items)
			{
				clone.Items.Add(item.Clone());
			}

			return clone;
		}

	}

	[DataContract]
	public class ErrorMessageItem
	{
		[DataMember]
		public bool SystemError { get; set; }

		[DataMember]
		public string ErrorCode { get; set; }

		[DataMember]
		public List<string> ErrorParameters { get; set; }

		[DataMember]
		public bool TopLevelItem { get; set; }

		/// <summary>
		/// A null parameter list becomes an empty one, so ErrorParameters is non-null after
		/// construction.
		/// </summary>
		public ErrorMessageItem(string errorCode, bool systemError = false, List<string> errorParameters = null)
		{
			ErrorCode = errorCode;
			SystemError = systemError;
			ErrorParameters = errorParameters ?? new List<string>();
			TopLevelItem = false;
		}

		public ErrorMessageItem Clone()
		{
			return new ErrorMessageItem(this.ErrorCode, this.SystemError, this.ErrorParameters.ToList())
			{
				TopLevelItem = this.TopLevelItem,
			};
		}
	}

	/// <summary>
	/// A reduced view that carries one error code and its parameters, together with the time,
	/// severity and operation type of its message.
	/// </summary>
	[DataContract]
	public class ErrorMessageBrief
	{
		[DataMember]
		public string ErrorMessageId { get; set; }

		[DataMember]
		public DateTime ErrorTime { get; set; }

		[DataMember]
		public string ErrorCode { get; set; }

		[DataMember]
		public List<string> ErrorParameters { get; set; }

		[DataMember]
		public ErrorMessageSeverity Severity { get; set; }

		[DataMember]
		public ErrorMessageOperationType OperationType { get; set; }
	}
}
