/*
 * Runs uploads and downloads of byte blocks against a WCF net.tcp service, each on a thread-pool
 * worker. Initialize builds the channel factory and a counting semaphore. UploadData and
 * DownloadData take a semaphore slot, then queue a nested worker's DoWork through delegate
 * BeginInvoke. Its completion callback updates the running counters under a per-direction lock and
 * passes the outcome to the caller's callback. Uploads and downloads share one semaphore, so
 * together they never run more than its count of transfers at once. An upload worker frees its own
 * slot, while a download slot is freed in DataDownloaded.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Threading;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer
{
	/// <summary>
	/// Return values of the two public transfer methods only mean the work was queued or refused;
	/// results arrive later through the callbacks set in the constructor or the Set methods.
	/// </summary>
	public class RemoteTransferClient : IRemoteDataTransferClient
	{
		/// <summary>
		/// Set only by Initialize and cleared by CloseAndDispose; the transfer methods refuse to
		/// run while it is false.
		/// </summary>
		public bool Initialized { get; private set; }
		/// <summary>
		/// Counters below reset to zero in both the constructor and Initialize, and are changed
		/// only inside the completion callbacks under uploadLocker or downloadLocker.
		/// </summary>
		public long UploadedCount { get; private set; }
		public long DownloadedCount { get; private set; }
		public long FailedUploadedCount { get; private set; }
		public long FailedDownloadedCount { get; private set; }
		public long BytesUploaded { get; private set; }
		public long BytesDownloaded { get; private set; }

		/// <summary>
		/// Serializes DataUploaded so counter updates and upload callbacks never overlap each
		/// other; downloads use their own lock and can run alongside.
		/// </summary>
		private readonly object uploadLocker = new object();
		private readonly object downloadLocker = new object();
		public Semaphore ResourceLock => resourceLock;
		/// <summary>
		/// Holds 10 slots until Initialize replaces it with one sized by simultaneousThreads; every
		/// WaitOne in the transfer methods must be matched by exactly one Release.
		/// </summary>
		private Semaphore resourceLock = new Semaphore(10, 10);
		/// <summary>
		/// The bool these callbacks return is ignored by this class.
		/// </summary>
		private Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc;
		private Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc;
		private ChannelFactory<IRemoteDataTransferServer> tcpFactory = new ChannelFactory<IRemoteDataTransferServer>();

		/// <summary>
		/// BlankLogProvider is the fallback whenever a null logger is supplied, so logProvider is
		/// never null.
		/// </summary>
		private readonly ILogProvider logProvider = new BlankLogProvider();

		public RemoteTransferClient(
			ILogProvider logProvider,
			Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc,
			Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc)
		{
			this.logProvider = logProvider;
			if (logProvider == null)
				this.logProvider = new BlankLogProvider();

			this.dataUploadedFunc = dataUploadedFunc;
			this.dataDownloadedFunc = dataDownloadedFunc;

			UploadedCount = 0;
			DownloadedCount = 0;
			FailedDownloadedCount = 0;
			FailedUploadedCount = 0;
			BytesDownloaded = 0;
			BytesUploaded = 0;
			Initialized = false;
		}
		/// <summary>
		/// Must run before any transfer. simultaneousThreads must be at least 1, because Semaphore
		/// throws for a maximum count below one.
		/// </summary>
		public void Initialize(int simultaneousThreads, RemoteDataTransferConnectionDetails connectionDetails)
		{
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Initializing...");
			tcpFactory = GetChannelFactory(connectionDetails);
			UploadedCount = 0;
			DownloadedCount = 0;
			FailedDownloadedCount = 0;
			FailedUploadedCount = 0;
			BytesDownloaded = 0;
			BytesUploaded = 0;
			// A new semaphore is created here rather than resized, because a Semaphore's count is
			// fixed when it is constructed.
			resourceLock = new Semaphore(simultaneousThreads, simultaneousThreads);
			Initialized = true;
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Initialized");
		}

		public void SetDataUploadedFunc(Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc)
		{
			this.dataUploadedFunc = dataUploadedFunc;
		}

		public void SetDataDownloadedFunc(Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc)
		{
			this.dataDownloadedFunc = dataDownloadedFunc;
		}

		/// <summary>
		/// Blocks the calling thread until a semaphore slot is free, then returns true at once; the
		/// upload itself finishes on a pool thread and reports through dataUploadedFunc.
		/// </summary>
		public bool UploadData(int token, byte[] dataToStream, RemoteDataTransferSettings dataTransferSettings, out string message)
		{
			message = "";
			if (!Initialized || tcpFactory == null)
			{
				message = "RemoteTranserClient Not Initialized";
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Cannot Upload Data. Not yet Initialized");
				return false;
			}
			// Taken before the worker is built; StreamingUploadThread.DoWork releases this slot
			// once its network attempts are over.
			ResourceLock.WaitOne();
			var worker = new StreamingUploadThread(token, dataToStream, dataTransferSettings, tcpFactory, ResourceLock, logProvider);
			var task = new Func<StreamingUploadThreadReturnType>(worker.DoWork);
			// The delegate itself is passed as the async state, so DataUploaded can recover it and
			// call EndInvoke on the same instance.
			task.BeginInvoke(DataUploaded, task);
			return true;
		}

		/// <summary>
		/// Rejects any BlockRetryCount above zero before taking a slot, so the download retry loop
		/// only ever makes a single attempt.
		/// </summary>
		public bool DownloadData(int token, string fileId, RemoteDataTransferSettings dataTransferSettings, out string message)
		{
			message = "";
			if (!Initialized || tcpFactory == null)
			{
				message = "RemoteTranserClient Not Initialized";
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Cannot Download Data. Not yet Initialized");
				return false;
			}

			if (dataTransferSettings.BlockRetryCount > 0)
			{
				message = "RemoteTranserClient - Download Block Retries Not Supported";
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Download Block Retries Not Support");
				return false;
			}
			// For downloads the slot is released in DataDownloaded, after the caller's callback
			// has returned.
			ResourceLock.WaitOne();
			var worker = new StreamingDownloadThread(token, fileId, dataTransferSettings, tcpFactory, ResourceLock, logProvider);
			var task = new Func<StreamingDownloadThreadReturnType>(worker.DoWork);
			task.BeginInvoke(DataDownloaded, task);
			return true;
		}

		/// <summary>
		/// Runs on a pool thread when an upload worker ends. A BytesSent of -1 marks failure;
		/// otherwise it is the block length that was sent.
		/// </summary>
		private void DataUploaded(IAsyncResult cookie)
		{
			try
			{

				var correspondingAsyncObject = (Func<StreamingUploadThreadReturnType>)cookie.AsyncState;
				StreamingUploadThreadReturnType uport = correspondingAsyncObject.EndInvoke(cookie);
				// The caller's callback runs inside this lock, so a slow dataUploadedFunc delays
				// the completion handling of every other upload.
				lock (uploadLocker)
				{
					if (uport.BytesSent == -1)
					{
						FailedUploadedCount++;
						try
						{
							// Failure reports zero bytes and the error flag set to true;
							// exceptions from the callback are logged and do not stop the handler.
							dataUploadedFunc?.Invoke(new RemoteDataTransferUploadEventArgs(uport.Token, 0, true, uport.ErrorMessage));
						}
						catch (Exception ex)
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
						}
						return;
					}

					// With per-block verification BytesSent includes the 16-byte checksum, so a
					// 1000-byte block adds 1016 to BytesUploaded.
					BytesUploaded += uport.BytesSent;
					UploadedCount++;
					uport.Data = null;
					try
					{
						dataUploadedFunc?.Invoke(new RemoteDataTransferUploadEventArgs(uport.Token, uport.BytesSent, false, ""));
					}
					catch (Exception ex)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
					}
				}
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
			}
		}

		/// <summary>
		/// Runs on a pool thread when a download worker ends. It counts the result and calls
		/// dataDownloadedFunc, then frees the semaphore slot that DownloadData took.
		/// </summary>
		private void DataDownloaded(IAsyncResult cookie)
		{
			try
			{
				var correspondingAsyncObject = (Func<StreamingDownloadThreadReturnType>)cookie.AsyncState;
				StreamingDownloadThreadReturnType dnport = correspondingAsyncObject.EndInvoke(cookie);
				lock (downloadLocker)
				{
					// Any result other than Success counts as a failure, and so does Success with
					// no payload, such as a response only one byte long.
					if (dnport.DataReceived == null || dnport.DownloadResult != RemoteDataTransferDequeueResult.Success)
					{
						FailedDownloadedCount++;
						try
						{
							dataDownloadedFunc?.Invoke(new RemoteDataTransferDownloadEventArgs(dnport.Token, dnport.FileId, null, dnport.DownloadResult, dnport.ErrorMessage));
						}
						catch (Exception ex)
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
						}
						// Released here before the early return, because the release after the
						// lock is skipped on this path.
						resourceLock.Release();
						return;
					}

					// Length of the payload only; the leading result byte that the worker strips
					// is not counted.
					BytesDownloaded += dnport.DataReceived.Length;
					DownloadedCount++;

					try
					{
						dataDownloadedFunc?.Invoke(new RemoteDataTransferDownloadEventArgs(dnport.Token, dnport.FileId, dnport.DataReceived, dnport.DownloadResult, dnport.ErrorMessage));
					}
					catch (Exception ex)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
					}
				}
				resourceLock.Release();
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
			}
		}

		/// <summary>
		/// Initialized is cleared first, so new transfers are refused while the factory is torn
		/// down.
		/// </summary>
		public void CloseAndDispose()
		{
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Closing...");
			Initialized = false;
			if (tcpFactory != null)
			{
				try
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Aborting ChannelFactory...");
					// Abort drops any open channels without waiting. If any of these calls throws,
					// the failure is logged and tcpFactory keeps its old reference.
					tcpFactory.Abort();
					tcpFactory.Close();
					((IDisposable)tcpFactory).Dispose();
					tcpFactory = null;
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Aborted ChannelFactory");
				}
				catch (Exception ex)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Failed to close and dispose.", ex);
				}
			}
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Closed");
		}

		/// <summary>
		/// Builds a new factory from the connection details each time Initialize runs; no channel
		/// is opened until a worker calls CreateChannel.
		/// </summary>
		private ChannelFactory<IRemoteDataTransferServer> GetChannelFactory(RemoteDataTransferConnectionDetails connectionDetails)
		{
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Generating ChannelFactory...");
			var tcpTransportBinding = new TcpTransportBindingElement();
			// Streamed mode lets the message body flow without being held whole in memory;
			// Buffered loads the entire message first, and MaxBufferSize applies to it.
			if (connectionDetails.StreamedTransfer)
				tcpTransportBinding.TransferMode = TransferMode.Streamed;
			else
				tcpTransportBinding.TransferMode = TransferMode.Buffered;
			tcpTransportBinding.MaxBufferSize = connectionDetails.MaxBufferSize;
			tcpTransportBinding.MaxReceivedMessageSize = connectionDetails.MaxReceivedMessageSize;
			tcpTransportBinding.ConnectionBufferSize = connectionDetails.ConnectionBufferSize;
			tcpTransportBinding.MaxOutputDelay = connectionDetails.MaxOutputDelay;

			var binding = new BinaryMessageEncodingBindingElement();
			// The order of elements matters in a WCF CustomBinding: the transport element must
			// come last, with the encoder ahead of it.
			var customTcpBinding = new CustomBinding(binding, tcpTransportBinding);
			customTcpBinding.OpenTimeout = connectionDetails.OpenTimeout;
			customTcpBinding.CloseTimeout = connectionDetails.CloseTimeout;
			customTcpBinding.SendTimeout = connectionDetails.SendTimeout;
			customTcpBinding.ReceiveTimeout = connectionDetails.ReceiveTimeout;

			var endpointUri = string.Format("net.tcp://{0}:{1}/{2}", connectionDetails.ServerAddress, connectionDetails.Port, connectionDetails.WcfChannelName);
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "RemoteTransferManager - Generating ChannelFactory... EndPoint Address = " + endpointUri);
			return new ChannelFactory<IRemoteDataTransferServer>(customTcpBinding, new EndpointAddress(endpointUri));
		}

		/// <summary>
		/// Does one block upload, with an optional checksum and retries, and owns the release of
		/// one semaphore slot.
		/// </summary>
		private class StreamingUploadThread
		{
			private readonly Semaphore resourceLock;
			/// <summary>
			/// Not readonly because AddChecksum replaces it with a longer array that has the hash
			/// in front.
			/// </summary>
			private byte[] dataToStream;
			private readonly int token;
			private readonly ChannelFactory<IRemoteDataTransferServer> tcpFactory;
			private readonly RemoteDataTransferSettings dataTransferSettings;
			private readonly ILogProvider logProvider = new BlankLogProvider();
			public StreamingUploadThread(
				int token,
				byte[] dataToStream,
				RemoteDataTransferSettings dataTransferSettings,
				ChannelFactory<IRemoteDataTransferServer> tcpFactory,
				Semaphore ResourceLock,
				ILogProvider logProvider)
			{
				resourceLock = ResourceLock;
				this.dataToStream = dataToStream;
				this.token = token;
				this.tcpFactory = tcpFactory;
				this.dataTransferSettings = dataTransferSettings;
				if (logProvider != null)
				{
					this.logProvider = logProvider;
					return;
				}
				this.logProvider = new BlankLogProvider();
			}

			/// <summary>
			/// Returns BytesSent -1 with the error and the block on failure, or the sent length and
			/// a null block on success.
			/// </summary>
			public StreamingUploadThreadReturnType DoWork()
			{
				try
				{
					string error = "";
					// The checksum must be added before UploadToStream, so that
					// UploadVerifiableStream is sent the hash-prefixed data.
					if (dataTransferSettings.VerifyEachBlock)
					{
						if (AddChecksum(out error) == false)
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingUploadThread " + token + " - Checksum error - " + error);
							resourceLock.Release();
							return new StreamingUploadThreadReturnType(token, -1, error, dataToStream);
						}
					}

					bool retVal = UploadToStream(dataTransferSettings.VerifyEachBlock, out error);
					// Released before the result is built, so the slot is freed whether the upload
					// succeeded or not.
					resourceLock.Release();
					if (retVal == false)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingUploadThread " + token + " - Data upload error - " + error);
						return new StreamingUploadThreadReturnType(token, -1, error, dataToStream);
					}

					return new StreamingUploadThreadReturnType(token, dataToStream.Length, "", null);
				}
				catch (Exception ex)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingUploadThread " + token + " - Data upload error - " + ex.Message);
					return new StreamingUploadThreadReturnType(token, -1, ex.Message, dataToStream);
				}
			}

			/// <summary>
			/// Makes max(1, BlockRetryCount) attempts. With BlockRetryCount 3, retryCount goes 1,
			/// 2, 3, waiting BlockRetryWait before the second and third tries.
			/// </summary>
			private bool UploadToStream(bool verify, out string error)
			{
				error = "";
				IRemoteDataTransferServer serviceProxy = null;
				int retryCount = 0;
				bool uploadSuccess = false;
				bool firstCall = true;
				// The loop ends after a success, after the attempt limit, or at a break on
				// NonRetryableError or a null factory.
				while (firstCall || (uploadSuccess == false && retryCount < dataTransferSettings.BlockRetryCount))
				{
					retryCount++;
					if (tcpFactory == null)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingUploadThread Disposed - Abort");
						break;
					}

					if (!firstCall)
						Thread.Sleep(dataTransferSettings.BlockRetryWait);
					firstCall = false;

					try
					{
						if (tcpFactory != null)
							serviceProxy = tcpFactory.CreateChannel();
						else
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingUploadThread Disposed - Abort");
							break;
						}

						// A positive MaxUploadBytesPerSecond sends the data through
						// ThrottledStream, built with that limit; zero or less sends the
						// MemoryStream directly.
						if (dataTransferSettings.MaxUploadBytesPerSecond > 0)
						{
							using (var inputStream = new MemoryStream(dataToStream))
							{
								using (var outputStream = new ThrottledStream(inputStream, dataTransferSettings.MaxUploadBytesPerSecond))
								{
									RemoteDataTransferResult uploadResult;
									if (verify)
										uploadResult = serviceProxy.UploadVerifiableStream(outputStream);
									else
										uploadResult = serviceProxy.UploadStream(outputStream);

									// Only Acknowledged counts as success. Other result types set
									// error and let the loop try again unless the result is
									// NonRetryableError.
									if (uploadResult.ResultType != RemoteDataTransferResultType.Acknowledged)
									{
										logProvider.Trace(MethodBase.GetCurrentMethod().Name, (string.Format("StreamingUploadThread {0} - Attempt {1} - {2} {3}", token, retryCount, uploadResult.ResultType.ToString(), uploadResult.ErrorMessage)));

										if (uploadResult.ResultType == RemoteDataTransferResultType.NonRetryableError)
										{
											logProvider.Trace(MethodBase.GetCurrentMethod().Name, "NON RETRYABLE ERROR - BREAK RETRY LOOP");
											error = uploadResult.ErrorMessage;
											break;
										}

										logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retryable error");
										error = "Failed to upload block: " + uploadResult.ResultType.ToString() + " " + uploadResult.ErrorMessage;
									}
									else
										uploadSuccess = true;
								}
							}
							// The continue still runs the finally block below, which closes the
							// channel before the next attempt.
							continue;
						}

						using (var inputStream = new MemoryStream(dataToStream))
						{
							RemoteDataTransferResult uploadResult;
							if (verify)
								uploadResult = serviceProxy.UploadVerifiableStream(inputStream);
							else
								uploadResult = serviceProxy.UploadStream(inputStream);

							if (uploadResult.ResultType != RemoteDataTransferResultType.Acknowledged)
							{
								logProvider.Trace(MethodBase.GetCurrentMethod().Name, (string.Format("StreamingUploadThread {0} - Attempt {1} - {2} {3}", token, retryCount, uploadResult.ResultType.ToString(), uploadResult.ErrorMessage)));

								if (uploadResult.ResultType == RemoteDataTransferResultType.NonRetryableError)
								{
									logProvider.Trace(MethodBase.GetCurrentMethod().Name, "NON RETRYABLE ERROR - BREAK RETRY LOOP");
									error = uploadResult.ErrorMessage;
									break;
								}

								logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retryable error");
								error = "Failed to upload block: " + uploadResult.ResultType.ToString() + " " + uploadResult.ErrorMessage;
							}
							else
								uploadSuccess = true;
						}
						continue;
					}
					catch (Exception ex)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingUploadThread Transfer Error - " + ex.Message);
						error = ex.Message;
						// A thrown exception, such as a timeout or a refused connection, is
						// treated as retryable.
						continue;
					}
					finally
					{
						// Each attempt gets its own channel, closed and disposed here. A failed
						// close only fills in error when no earlier error was recorded.
						try
						{
							if (serviceProxy != null)
							{
								((IClientChannel)serviceProxy).Close();
								((IDisposable)serviceProxy).Dispose();
								serviceProxy = null;
							}
						}
						catch (Exception ex)
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to dispose StreamingUploadThread Channel - " + ex.Message);
							if (String.IsNullOrEmpty(error))
								error = ex.Message;
						}
					}
				}
				// error holds the text of the last failed attempt and is ignored by DoWork when
				// this returns true.
				return uploadSuccess;
			}

			/// <summary>
			/// Prepends the 16-byte MD5 hash of the block. A 1000-byte block becomes 1016 bytes,
			/// hash at offsets 0 to 15 and data from 16.
			/// </summary>
			private bool AddChecksum(out string error)
			{
				error = "";
				try
				{
					using (var md5 = MD5.Create())
					{
						var hash = md5.ComputeHash(dataToStream);
						var newData = new byte[hash.Length + dataToStream.Length];

						System.Buffer.BlockCopy(hash, 0, newData, 0, hash.Length);
						System.Buffer.BlockCopy(dataToStream, 0, newData, hash.Length, dataToStream.Length);

						// Later steps, including the reported BytesSent, use the longer array from
						// here on.
						dataToStream = newData;
						newData = null;
						hash = null;
					}
				}
				catch (Exception ex)
				{
					error = ex.Message;
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Does one download by file id. It does not release the semaphore itself; DataDownloaded
		/// does that after it returns.
		/// </summary>
		private class StreamingDownloadThread
		{
			private readonly Semaphore resourceLock;
			private readonly int token;
			private readonly ChannelFactory<IRemoteDataTransferServer> tcpFactory;
			private readonly RemoteDataTransferSettings dataTransferSettings;
			private readonly string fileId = "";
			private readonly ILogProvider logProvider = new BlankLogProvider();
			public StreamingDownloadThread(
				int token,
				string fileId,
				RemoteDataTransferSettings dataTransferSettings,
				ChannelFactory<IRemoteDataTransferServer> tcpFactory,
				Semaphore ResourceLock,
				ILogProvider logProvider)
			{
				resourceLock = ResourceLock;
				this.fileId = fileId;
				this.token = token;
				this.tcpFactory = tcpFactory;
				this.dataTransferSettings = dataTransferSettings;
				this.logProvider = logProvider;
				if (logProvider == null)
					this.logProvider = new BlankLogProvider();
			}

			/// <summary>
			/// Passes the payload on only when the result is Success; on any other result it
			/// returns null data with the error text.
			/// </summary>
			public StreamingDownloadThreadReturnType DoWork()
			{
				try
				{
					string error = "";
					var res = DownloadFromStream(out error, out var data);
					if (data != null && res == RemoteDataTransferDequeueResult.Success)
						return new StreamingDownloadThreadReturnType(token, fileId, data, res, "");

					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingDownloadThread FileId: " + fileId + " - Data download error - " + error);
					return new StreamingDownloadThreadReturnType(token, fileId, null, res, error);
				}
				catch (Exception ex)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingDownloadThread FileId: " + fileId + " - Data download error - " + ex.Message);
					return new StreamingDownloadThreadReturnType(token, fileId, null, RemoteDataTransferDequeueResult.Error, ex.Message);
				}
			}

			/// <summary>
			/// The server response is read in full: its first byte is a
			/// RemoteDataTransferDequeueResult and the remaining bytes are the payload.
			/// </summary>
			private RemoteDataTransferDequeueResult DownloadFromStream(out string error, out byte[] data)
			{
				error = "";
				IRemoteDataTransferServer serviceProxy = null;
				// Stays QueueIsEmpty if the server sends an empty response, and data stays null.
				RemoteDataTransferDequeueResult result = RemoteDataTransferDequeueResult.QueueIsEmpty;
				data = null;
				int retryCount = 0;
				bool downloadSuccess = false;
				bool firstCall = true;
				// Same attempt counting as the upload loop, but DownloadData rejects
				// BlockRetryCount above zero, so one attempt is made.
				while (firstCall || (downloadSuccess == false && retryCount < dataTransferSettings.BlockRetryCount))
				{
					retryCount++;
					if (tcpFactory == null)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingDownloadThread Disposed - Abort");
						break;
					}

					if (!firstCall)
						Thread.Sleep(dataTransferSettings.BlockRetryWait);
					firstCall = false;

					try
					{
						if (tcpFactory != null)
							serviceProxy = tcpFactory.CreateChannel();
						else
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingDownloadThread Disposed - Abort");
							break;
						}


						// A positive MaxDownloadBytesPerSecond writes the received bytes through
						// ThrottledStream, built with that limit, over the MemoryStream.
						if (dataTransferSettings.MaxDownloadBytesPerSecond > 0)
						{
							using (var outputStream = new MemoryStream())
							{
								using (var slowOutputStream = new ThrottledStream(outputStream, dataTransferSettings.MaxDownloadBytesPerSecond))
								{
									using (var inputStream = serviceProxy.DownloadStream(fileId))
									{
										// Set as soon as the stream is returned, so a failure
										// while copying is reported as NetworkError yet still ends
										// the loop.
										downloadSuccess = true;
										CopyStream(inputStream, slowOutputStream);
										if (slowOutputStream.Length > 0)
										{
											slowOutputStream.Seek(0, SeekOrigin.Begin);
											// A response of 5 bytes gives the result from byte 0
											// and a 4-byte payload from bytes 1 to 4.
											result = (RemoteDataTransferDequeueResult)slowOutputStream.ReadByte();
										}
										if (slowOutputStream.Length > 1 && result == RemoteDataTransferDequeueResult.QueueCancelled)
										{
											slowOutputStream.Seek(1, SeekOrigin.Begin);
											data = CopyStreamToBuffer(slowOutputStream, slowOutputStream.Length - 1);
											// On QueueCancelled the payload is UTF-8 error text. It
											// is passed on after a fixed marker and the "|^|"
											// separator. DoWork drops the data because the result
											// is not Success.
											error = "ALTERR_DOWNLOAD_NONRETRYABLE_999" + "|^|" + Encoding.UTF8.GetString(data);
										}
										else if (slowOutputStream.Length > 1)
										{
											// For any result other than QueueCancelled, the
											// payload is returned as it is and DoWork decides
											// whether to keep it.
											slowOutputStream.Seek(1, SeekOrigin.Begin);
											data = CopyStreamToBuffer(slowOutputStream, slowOutputStream.Length - 1);
										}
									}
								}
							}
							continue;
						}

						using (var outputStream = new MemoryStream())
						{
							using (var inputStream = serviceProxy.DownloadStream(fileId))
							{
								downloadSuccess = true;
								CopyStream(inputStream, outputStream);
								// Same parsing as the throttled branch above, reading the
								// MemoryStream directly.
								if (outputStream.Length > 0)
								{
									outputStream.Seek(0, SeekOrigin.Begin);
									result = (RemoteDataTransferDequeueResult)outputStream.ReadByte();
								}
								if (outputStream.Length > 1 && result == RemoteDataTransferDequeueResult.QueueCancelled)
								{
									outputStream.Seek(1, SeekOrigin.Begin);
									data = CopyStreamToBuffer(outputStream, outputStream.Length - 1);
									error = "ALTERR_DOWNLOAD_NONRETRYABLE_999" + "|^|" + Encoding.UTF8.GetString(data);
								}
								else if (outputStream.Length > 1)
								{
									outputStream.Seek(1, SeekOrigin.Begin);
									data = CopyStreamToBuffer(outputStream, outputStream.Length - 1);
								}
							}
						}
						continue;
					}
					catch (Exception ex)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingDownloadThread Download Error - " + ex.Message);
						// A thrown exception always overrides any result already parsed with
						// NetworkError.
						result = RemoteDataTransferDequeueResult.NetworkError;
						error = ex.Message;
						continue;
					}
					finally
					{
						try
						{
							if (serviceProxy != null)
							{
								((IClientChannel)serviceProxy).Close();
								((IDisposable)serviceProxy).Dispose();
								serviceProxy = null;
							}
						}
						catch (Exception ex)
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, "StreamingDownloadThread Download Cannot Close Channel - " + ex.Message);
							// A failure to close the channel replaces any earlier error text, but
							// it does not change result.
							error = ex.Message;
						}
					}
				}
				// The result byte decides the outcome even when no payload followed it.
				return result;
			}

			/// <summary>
			/// Copies until Read returns 0, so the source stream is read to its end.
			/// </summary>
			private void CopyStream(Stream input, Stream output)
			{
				// 8192 * 1024 = 8,388,608 bytes, allocated anew for each call.
				int bufferSize = 8192 * 1024;
				byte[] buffer = new byte[bufferSize];
				int bytesRead;
				while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					output.Write(buffer, 0, bytesRead);
				}
			}

			/// <summary>
			/// Reads from the stream's current position, so callers seek past the result byte
			/// first; it makes a single Read call into a new array of Length bytes.
			/// </summary>
			private byte[] CopyStreamToBuffer(Stream input, long Length)
			{
				var buffer = new byte[Length];
				input.Read(buffer, 0, buffer.Length);
				return buffer;
			}
		}

		/// <summary>
		/// Carries an upload's outcome from the pool thread to DataUploaded.
		/// </summary>
		private class StreamingUploadThreadReturnType
		{
			/// <summary>
			/// Holds -1 for failure; otherwise the length of the data sent, including any checksum
			/// prefix.
			/// </summary>
			public long BytesSent { get; set; }
			public int Token { get; set; }
			public string ErrorMessage { get; set; }
			/// <summary>
			/// Holds the block only on failure; it is null after a successful upload.
			/// </summary>
			public byte[] Data { get; set; }

			public StreamingUploadThreadReturnType(
				int token,
				long bytesSent,
				string errorMessage,
				byte[] data)
			{
				Token = token;
				BytesSent = bytesSent;
				ErrorMessage = errorMessage;
				Data = data;
			}
		}

		/// <summary>
		/// Carries a download's outcome from the pool thread to DataDownloaded.
		/// </summary>
		private class StreamingDownloadThreadReturnType
		{
			public string FileId { get; set; }
			public byte[] DataReceived { get; set; }
			public int Token { get; set; }
			/// <summary>
			/// Holds NetworkError or Error when an exception was caught; otherwise the value of the
			/// first byte of the response.
			/// </summary>
			public RemoteDataTransferDequeueResult DownloadResult { get; set; }
			public string ErrorMessage { get; set; }

			public StreamingDownloadThreadReturnType(
				int token,
				string fileId,
				byte[] dataReceived,
				RemoteDataTransferDequeueResult downloadResult,
				string errorMessage)
			{
				Token = token;
				FileId = fileId;
				DataReceived = dataReceived;
				DownloadResult = downloadResult;
				ErrorMessage = errorMessage;
			}
		}
	}
}
