/*
 * Runs HTTP downloads on a fixed pool of background worker threads, and each worker owns its own
 * connection. A caller wraps a URL or a file target in a work order, then blocks until an idle
 * worker accepts it. The worker runs the request, retries on socket errors, and reports the result
 * through a callback on its own thread. Exceptions go to the client's ExceptionHandler event.
 * Dispose clears the shared run flag, and each worker thread then finishes its current order and
 * exits.
 */
using Belsavan.HttpClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Belsavan.ZalteLor.Http
{
	#region Interface
	public interface IHttpClient : IDisposable
	{
		void DownloadString(string url, DownloadStringCallback callback);
		void DownloadFiles(IEnumerable<FileDownloadInfo> infos);

		event ExceptionHandlerDelegate ExceptionHandler;
	}
	#endregion

	#region Implementation

	/// <summary>
	/// Each worker's idle event sits in _idleHandles at the same index as the worker in _workers,
	/// so a WaitAny index selects the matching worker.
	/// </summary>
	public sealed class BasicHttpClient : IHttpClient
	{
		#region Private Fields

		private class DownloadContext : IDisposable
		{
			public abstract class WorkOrder
			{
				public abstract void Execute(DownloadContext context);
			}

			public abstract class WorkOrder<T> : WorkOrder
			{
				protected abstract HttpRequest MakeRequest(DownloadContext context);
				protected abstract T HandleResponse(HttpResponse response, DownloadContext context);
				protected abstract void Callback(DownloadResult result, T data);

				/// <summary>
				/// Retries up to _maxNumErrorsPerRequest times. With a limit of 3 and a timeout on
				/// every attempt, numErrors goes 1, 2, 3, the loop ends and the result becomes
				/// TooManyFailedAttempts with default data. A non-socket exception leaves the loop
				/// before the count rises, so the result stays Unknown.
				/// </summary>
				public override void Execute(DownloadContext context)
				{
					T data;
					var downloadResult = DownloadResult.Unknown;
					var numErrors = 0;

					do
					{
						try
						{
							// The request is built inside the try, so a malformed URL fails
							// through the general catch rather than escaping the worker thread.
							var request = MakeRequest(context);
							var response = context._connection.GetResponse(request, context._timeoutMs);

							data = HandleResponse(response, context);
							downloadResult = DownloadResult.Success;
							break;
						}
						catch (SocketException e)
						{
							data = default(T);
							context._dispatcher.ExceptionHandler(e);
							switch ((SocketError)e.ErrorCode)
							{
								// These errors may clear up on their own, so the worker waits one
								// second before the next attempt.
								case SocketError.TimedOut:
								case SocketError.TooManyOpenSockets:
								case SocketError.TryAgain:
								case SocketError.NetworkReset:
								case SocketError.ConnectionReset:
								case SocketError.ConnectionRefused:
								case SocketError.ConnectionAborted:
									Thread.Sleep(1000);
									break;

								// No retry can help when the network or host cannot be reached, so
								// the loop condition stops at once.
								case SocketError.NetworkDown:
								case SocketError.NetworkUnreachable:
								case SocketError.SystemNotReady:
								case SocketError.HostDown:
								case SocketError.HostUnreachable:
								case SocketError.HostNotFound:
									downloadResult = DownloadResult.FatalError;
									break;

								default:
									Thread.Sleep(1000);
									break;
							}
						}
						catch (Exception e)
						{
							data = default(T);
							context._dispatcher.ExceptionHandler(e);
							break;
						}
					}
					while (
						++numErrors < context._maxNumErrorsPerRequest &&
						downloadResult != DownloadResult.FatalError);

					if (numErrors >= context._maxNumErrorsPerRequest && downloadResult == DownloadResult.Unknown)
					{
						downloadResult = DownloadResult.TooManyFailedAttempts;
					}
					// A throwing callback is passed to the handler so it cannot end the worker
					// thread's Run loop.
					try
					{
						Callback(downloadResult, data);
					}
					catch (Exception e)
					{
						context._dispatcher.ExceptionHandler(e);
					}
				}
			}

			public class DownloadStringWorkOrder : WorkOrder<string>
			{
				#region Private Fields

				private readonly string _url;
				private readonly DownloadStringCallback _callback;

				#endregion

				#region Construction

				public DownloadStringWorkOrder(string url, DownloadStringCallback callback)
				{
					_url = url;
					_callback = callback;
				}

				#endregion

				#region Overrides

				protected override HttpRequest MakeRequest(DownloadContext context)
				{
					return new HttpRequest
					{
						RequestUrl = new Uri(_url),
						Method = HttpRequest.HttpMethod.GET
					};
				}

				/// <summary>
				/// Decodes the body as UTF-8 whatever charset the response declares.
				/// </summary>
				protected override string HandleResponse(HttpResponse response, DownloadContext context)
				{
					return response.GetStringContent(Encoding.UTF8);
				}

				protected override void Callback(DownloadResult result, string data)
				{
					_callback(result, data);
				}

				#endregion
			}

			public class DownloadFileWorkOrder : WorkOrder<FileDownloadInfo>
			{
				#region Private Fields

				private readonly FileDownloadInfo _info;

				#endregion

				#region Construction

				public DownloadFileWorkOrder(FileDownloadInfo info)
				{
					_info = info;
				}

				#endregion

				#region Overrides

				protected override HttpRequest MakeRequest(DownloadContext context)
				{
					return new HttpRequest
					{
						RequestUrl = _info.Uri,
						Method = HttpRequest.HttpMethod.GET
					};
				}

				/// <summary>
				/// Copies the body in chunks through the context's buffer. Each context's thread
				/// runs one order at a time, so no two orders use the buffer together.
				/// FileInfo.Create overwrites an existing file, so a retry starts again from an
				/// empty file.
				/// </summary>
				protected override FileDownloadInfo HandleResponse(HttpResponse response, DownloadContext context)
				{
					var buffer = context._streamCopyBuffer;
					using (var inFile = response.ContentStream)
					using (var outFile = _info.StorageFileInfo.Create())
					{
						long total = 0;
						var contentLength = response.ContentLength;

						int bytesRead;
						do
						{
							bytesRead = inFile.Read(buffer, 0, buffer.Length);
							total += bytesRead;
							outFile.Write(buffer, 0, bytesRead);
						}
						while (bytesRead != 0);
					}

					return _info;
				}

				protected override void Callback(DownloadResult result, FileDownloadInfo data)
				{
					// data is null on failure, so the owner's callback is read from the order itself.
					if (_info.Callback == null)
						return;

					_info.Callback(result, _info);
				}

				#endregion
			}

			#region Private Fields

			private HttpConnection _connection;
			private readonly int _timeoutMs;
			private Thread _thread;
			private WorkOrder _pendingWorkOrder;
			private readonly BasicHttpClient _dispatcher;
			private readonly int _maxNumErrorsPerRequest;
			/// <summary>
			/// Shared by every file order this worker runs, which avoids a new buffer per download.
			/// </summary>
			private readonly byte[] _streamCopyBuffer = new byte[4 * 1024];
			/// <summary>
			/// Starts signaled so a new worker can be chosen at once. As an auto-reset event it is
			/// cleared when WaitAny picks it, so an idle worker is handed out only once until Run
			/// sets it again.
			/// </summary>
			internal readonly AutoResetEvent IsIdleEvent = new AutoResetEvent(true);
			private readonly AutoResetEvent _hasWorkEvent = new AutoResetEvent(false);

			#endregion

			#region Construction

			private DownloadContext(string name, BasicHttpClient dispatcher, HttpConnection connection, int timeoutMs, int maxNumErrorsPerRequest)
			{
				_connection = connection;
				_maxNumErrorsPerRequest = maxNumErrorsPerRequest;
				_timeoutMs = timeoutMs;
				_dispatcher = dispatcher;
				_thread = new Thread(Run);
				_thread.IsBackground = true;
				_thread.Name = name;
				_thread.Start();
			}

			#endregion

			#region Private Methods

			/// <summary>
			/// Waits in 4 ms slices instead of blocking forever, so the thread notices within a few
			/// milliseconds when the run flag is cleared.
			/// </summary>
			private void Run()
			{
				while (Interlocked.Read(ref _dispatcher._runFlag) == 1)
				{
					if (_hasWorkEvent.WaitOne(4) == false)
					{
						continue;
					}

					var workOrder = Interlocked.Exchange(ref _pendingWorkOrder, null);
					workOrder.Execute(this);
					IsIdleEvent.Set();
				}
			}

			/// <summary>
			/// CompareExchange stores the order only if the slot is empty. A false result tells
			/// ExecuteOrder to look for another worker.
			/// </summary>
			internal bool TrySetWorkOrder(WorkOrder workOrder)
			{
				var setOrder = Interlocked.CompareExchange(ref _pendingWorkOrder, workOrder, null);
				if (setOrder != null)
				{
					return false;
				}
				_hasWorkEvent.Set();

				return true;
			}

			#endregion

			#region IDisposable

			/// <summary>
			/// Join returns only after Run sees the run flag cleared, so the client must clear the
			/// flag before calling this.
			/// </summary>
			public void Dispose()
			{
				_thread.Join();

				IsIdleEvent.Dispose();
				_hasWorkEvent.Dispose();
			}

			#endregion

			#region External

			public static DownloadContext Create(string name, BasicHttpClient self, HttpConnection connection, int timeoutMs, int maxNumErrorsPerRequest)
			{
				return new DownloadContext(name, self, connection, timeoutMs, maxNumErrorsPerRequest);
			}

			#endregion
		}

		private readonly DownloadContext[] _workers;
		private long _runFlag = 1L;
		private readonly WaitHandle[] _idleHandles;

		#endregion

		#region Public Methods

		/// <summary>
		/// The same timeout serves the connection's two timeout arguments and each request. The
		/// retry limit keeps its default of 3.
		/// </summary>
		public BasicHttpClient(int numThreads, bool https, bool ipv4 = true, int timeoutMs = 10 * 1000) : this(
			numThreads,
			connectionFactory: () => CreateHttpConnection(https, ipv4, timeoutMs),
			timeoutMs: timeoutMs)
		{
		}

		/// <summary>
		/// Calls the factory once per worker, so no connection is shared between threads.
		/// WaitHandle.WaitAny accepts at most 64 handles, which bounds numThreads.
		/// </summary>
		public BasicHttpClient(int numThreads, Func<HttpConnection> connectionFactory, int timeoutMs = 10 * 1000, int maxNumErrorsPerRequest = 3)
		{
			_workers = new DownloadContext[numThreads];
			_idleHandles = new WaitHandle[numThreads];
			for (var i = 0; i < _workers.Length; i++)
			{
				var name = $"{nameof(BasicHttpClient)} worker #{i + 1}";
				_workers[i] = DownloadContext.Create(name, this, connectionFactory(), timeoutMs, maxNumErrorsPerRequest);
				_idleHandles[i] = _workers[i].IsIdleEvent;
			}
		}

		#endregion

		#region Private Methods

		private static HttpConnection CreateHttpConnection(bool https, bool ipv4, int timeoutMs)
		{
			if (ipv4)
				return HttpConnection.CreateBasicIPv4(https, timeoutMs, timeoutMs);
			else
				return HttpConnection.CreateBasicIPv6(https, timeoutMs, timeoutMs);
		}

		/// <summary>
		/// Blocks until some worker is idle and returns it. It returns null only if the run flag is
		/// already cleared when the loop checks it.
		/// </summary>
		private DownloadContext GetWorker()
		{
			while (Interlocked.Read(ref _runFlag) == 1)
			{
				var workerID = WaitHandle.WaitAny(_idleHandles);
				if (workerID >= 0)
				{
					return _workers[workerID];
				}
			}
			return null;
		}

		/// <summary>
		/// Blocks the calling thread until a worker accepts the order, or until the client is
		/// disposed. In that case the order is dropped without its callback.
		/// </summary>
		private void ExecuteOrder(DownloadContext.WorkOrder order)
		{
			while (Interlocked.Read(ref _runFlag) == 1)
			{
				var worker = GetWorker();
				if (worker == null || worker.TrySetWorkOrder(order))
				{
					break;
				}
			}
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			Interlocked.Exchange(ref _runFlag, 0L);
			foreach (var worker in _workers)
				worker.Dispose();
		}

		#endregion

		#region IHttpClient

		/// <summary>
		/// Starts with a no-op handler so workers can raise it without a null check.
		/// </summary>
		public event ExceptionHandlerDelegate ExceptionHandler = e => { };

		public void DownloadString(string url, DownloadStringCallback callback)
		{
			var order = new DownloadContext.DownloadStringWorkOrder(url, callback);
			ExecuteOrder(order);
		}

		/// <summary>
		/// Orders are handed out one by one, so the method returns once the last order is accepted,
		/// not once every download has finished.
		/// </summary>
		public void DownloadFiles(IEnumerable<FileDownloadInfo> infos)
		{
			var orders = infos.Select(i => new DownloadContext.DownloadFileWorkOrder(i));
			foreach (var order in orders)
				ExecuteOrder(order);
		}

		#endregion
	}

	#endregion

}
