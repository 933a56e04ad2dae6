/*
 * Runs the DCP server through one shared worker. Initialize brings the wrapper's device up step by
 * step, RunInstance then loops accepting and serving messages until its cancellation token fires,
 * and StopDcp resets, stops and shuts the wrapper down. All server state lives in the static
 * DcpWrapper, so Initialize has to succeed before RunInstance. StopDcp leaves the wrapper ready
 * for another Initialize. Status and errors leave through the OnReportMessage event on the single
 * Instance, and are dropped when nobody subscribes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using PELMEVEL.Cardio.DCPServer.Common;
using PELMEVEL.Cardio.DCPServerBL;
using PELMEVEL.Cardio.DcpWrapper;
using static PELMEVEL.Cardio.General.Logger;

namespace PELMEVEL.Cardio.DCPServer {
	/// <summary>
	/// The constructor is private, so the only instance comes from Instance. Most members are
	/// static and use that instance only to report messages or hold the cancellation token.
	/// </summary>
	public sealed class DcpWorker {
		/// <summary>
		/// It is volatile so that a thread which sees a non-null value outside the lock also sees a
		/// fully constructed object.
		/// </summary>
		private static volatile DcpWorker _instance;
		private static object syncRoot = new Object();


		private DcpWorker() { }

		/// <summary>
		/// Each step depends on the one before it, so the order must stay: initialize on the
		/// adapter, check the port, create the device, set metadata, add the send-test service,
		/// attach callbacks, set timeouts, start. A failed step is reported once and its reply is
		/// returned. An exception is returned in a failed reply.
		/// </summary>
		public static StdReply Initialize(DcpServerConfigDetl configDetl) {
			StdReply reply = new StdReply();
			try {
				// An empty IpAddress is still passed on here, and ReportServiceDetail later logs
				// it as "<Automatic>".
				reply = DcpWrapper.DcpWrapper.Initialize(configDetl.IpAddress);
				if (!reply.IsSuccess) {
					ReportError(reply);
					return reply;
				}

				// This fails before CreateDevice when another process already listens on the port.
				// The reply from the adapter step is reused and turned into a failure.
				if (IsPortInUse(configDetl.PortNumber)) {
					reply.IsSuccess = false;
					reply.ErrorMessage = "DCP Server Initial failed because the port is not open: " + configDetl.PortNumber;
					ReportError(reply);
					return reply;
				}

				reply = DcpWrapper.DcpWrapper.CreateDevice(configDetl.PortNumber);
				if (!reply.IsSuccess) {
					ReportError(reply);
					return reply;
				}

				SetDcpLibraryMetaData(configDetl);

				reply = DcpWrapper.DcpWrapper.AddSendTestService();
				if (!reply.IsSuccess) {
					ReportError(reply);
					return reply;
				}

				AddSendTestCallbacksToDcp();

				SetTimeoutsFromConfig(configDetl);

				DcpWrapper.DcpWrapper.StartServer();

				ReportServiceDetail(configDetl);

				ReportAndSaveTransportAddresses();
				reply.IsSuccess = true;
			}
			catch (Exception ex) {
				// A fresh reply is used so that a success left over from an earlier step is never
				// returned alongside the exception.
				reply = new StdReply();
				reply.ReportException(ex);
			}
			return reply;
		}
		public static DcpWorker Instance {
			get {
				// The second null check inside the lock stops two threads that both saw null from
				// each creating an instance.
				if (_instance == null) {
					lock (syncRoot) {
						if (_instance == null)
							_instance = new DcpWorker();
					}
				}

				return _instance;
			}
		}

		private CancellationToken _cancelToken;
		private ReportMessageDelegate _reportMessage;
		public event ReportMessageDelegate OnReportMessage {
			add {
				ReportMessageDelegate initialEvent, newEvent;
				// This is lock-free. The compare-exchange stores the combined delegate only if
				// _reportMessage still holds the value that was read. If another thread changed it
				// in the meantime, the loop reads it again and recombines, so a concurrent
				// subscription is not lost.
				do {
					initialEvent = _reportMessage;
					newEvent = (ReportMessageDelegate)Delegate.Combine(initialEvent, value);
				} while (Interlocked.CompareExchange(ref _reportMessage, newEvent, initialEvent) != initialEvent);
			}
			remove {
				ReportMessageDelegate initialEvent, newEvent;
				do {
					initialEvent = _reportMessage;
					newEvent = (ReportMessageDelegate)Delegate.Remove(initialEvent, value);
				} while (Interlocked.CompareExchange(ref _reportMessage, newEvent, initialEvent) != initialEvent);
			}
		}


		/// <summary>
		/// The token is stored on the singleton for RunDcp to poll. An exception that escapes
		/// RunDcp becomes a failed reply, and the wrapper is torn down.
		/// </summary>
		public static StdReply RunInstance(CancellationToken cancellationToken) {
			try { 
				Instance._cancelToken = cancellationToken;
				return Instance.RunDcp();

			} catch (Exception ex) {
				StdReply reply = new StdReply();
				reply.ReportException(ex);
				StopDcp();	// Reset for next iteration
				return reply;
			}
		}
		private StdReply RunDcp() {
			var reply = new StdReply();

			try {
				while (!_cancelToken.IsCancellationRequested) {
					try {
						// Cancellation is checked before each wrapper call, so a cancel that
						// arrives between accept and serve skips the serve.
						if (_cancelToken.IsCancellationRequested) break;
						reply = DcpWrapper.DcpWrapper.AcceptMessage();
						if (!reply.IsSuccess) ReportError(reply);

						if (_cancelToken.IsCancellationRequested) break;
						reply = DcpWrapper.DcpWrapper.ServeMessage();
						if (!reply.IsSuccess) ReportError(reply);

						Thread.Sleep(100); // To prevent busy waiting
					}
					catch (DcpException dcpE) {
						// A fatal DcpException leaves the loop and is caught by the outer catch,
						// which puts it into the returned reply. A non-fatal one only logs a
						// warning.
						if (dcpE.IsFatal)
							throw;
						StringBuilder sb = new StringBuilder();
						sb.AppendLine("Non-Fatal exception thrown in DCP Server");
						sb.AppendLine(dcpE.Message);
						sb.AppendLine("DcpServer continues");

						ReportWarning(sb.ToString());	// Report but don't exit
					}
					finally {
						// Reset runs after every pass, whether it succeeded, failed or threw, so
						// each accept starts from a reset wrapper.
						DcpWrapper.DcpWrapper.Reset();
					}
				}
				// This point is reached only once cancellation is seen. The reply is then marked
				// successful even if the last accept or serve failed, because those failures were
				// already reported.
				reply.IsSuccess = true;
			} catch (Exception ex) { reply.ReportException(ex); }
			return reply;
		}
		/// <summary>
		/// The steps run in the order Reset, StopServer, ShutDown. An exception in one skips the
		/// later steps and is returned in the reply.
		/// </summary>
		public static StdReply StopDcp() {
			var reply = new StdReply();
			try {
				DcpWrapper.DcpWrapper.Reset();
				DcpWrapper.DcpWrapper.StopServer();
				DcpWrapper.DcpWrapper.ShutDown();
			} catch (Exception ex) { reply.ReportException(ex); }
			return reply;
		}

		static bool IsPortInUse(int port) {
			bool usePort = false;
			IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();

			IPEndPoint[] ipEndPoints = ipProperties.GetActiveTcpListeners();
			foreach (IPEndPoint endPoint in ipEndPoints) {
				if (endPoint.Port == port) {
					usePort = true;
					break;
				}
			}
			return usePort;
		}
		/// <summary>
		/// FriendlyName is read from the config itself rather than from DcpMetadata, and
		/// FirmwareVersion takes the metadata's SoftwareVersion.
		/// </summary>
		public static void SetDcpLibraryMetaData(DcpServerConfigDetl configDetl) {
			DcpWrapper.DcpWrapper.CurrentCultureName = configDetl.DcpMetadata.LanguageId;
			DcpWrapper.DcpWrapper.BootSequence = configDetl.DcpMetadata.BootSequence;
			DcpWrapper.DcpWrapper.MetadataVersion = configDetl.DcpMetadata.MetadataVersion;
			DcpWrapper.DcpWrapper.DeviceId = configDetl.DcpMetadata.DeviceId;
			DcpWrapper.DcpWrapper.ModelName = configDetl.DcpMetadata.ModelName;
			DcpWrapper.DcpWrapper.Manufacturer = configDetl.DcpMetadata.Manufacturer;
			DcpWrapper.DcpWrapper.FriendlyName = configDetl.FriendlyName;
			DcpWrapper.DcpWrapper.FirmwareVersion = configDetl.DcpMetadata.SoftwareVersion;
			DcpWrapper.DcpWrapper.SerialNumber = configDetl.DcpMetadata.SerialNumber;
			DcpWrapper.DcpWrapper.ModelNumber = configDetl.DcpMetadata.ModelNumber;
			DcpWrapper.DcpWrapper.ManufacturerUrl = configDetl.DcpMetadata.ManufacturerUrl;
			DcpWrapper.DcpWrapper.ModelUrl = configDetl.DcpMetadata.ModelUrl;
			DcpWrapper.DcpWrapper.PresentationUrl = configDetl.DcpMetadata.PresentationUrl;
		}
		/// <summary>
		/// All six wrapper callbacks are routed to static methods of
		/// DcpSendTestHandler.SendTestHandler.
		/// </summary>
		static void AddSendTestCallbacksToDcp() {
			DcpWrapper.DcpWrapper.RequestToSendTestsHandler = new RequestToSendTestsHandler(DcpSendTestHandler.SendTestHandler.HandleRequestToSendTest);
			DcpWrapper.DcpWrapper.SendTestHandler = new SendTestHandler(DcpSendTestHandler.SendTestHandler.HandleSendTest);

			DcpWrapper.DcpWrapper.RequestToSendMultifileTestHandler = new RequestToSendMultifileTestHandler(DcpSendTestHandler.SendTestHandler.HandleRequestToSendMultifileTest);
			DcpWrapper.DcpWrapper.RequestToSendMultifileTestFileHandler = new RequestToSendMultifileTestFileHandler(DcpSendTestHandler.SendTestHandler.HandleRequestToSendMultifileTestFile);
			DcpWrapper.DcpWrapper.SendMultifileTestFileHandler = new SendMultifileTestFileHandler(DcpSendTestHandler.SendTestHandler.HandleSendMultifileTestFile);
			DcpWrapper.DcpWrapper.CancelSendMultifileTestHandler = new CancelSendMultifileTestHandler(DcpSendTestHandler.SendTestHandler.HandleCancelMultifileTest);
		}
		static void SetTimeoutsFromConfig(DcpServerConfigDetl configDetail) {
			DcpWrapper.DcpWrapper.SetAcceptTimeoutSecs(configDetail.AcceptTimeoutSecs);
			DcpWrapper.DcpWrapper.SetReceiveTimeoutSecs(configDetail.ReceiveTimeoutSecs);
		}
		static void ReportServiceDetail(DcpServerConfigDetl configDetail) {
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("DCP initialization done: ");
			sb.AppendLine("\tDevice Friendly Name: " + configDetail.FriendlyName);
			sb.AppendLine("\tAdapter Address: " + (string.IsNullOrEmpty(configDetail.IpAddress) ? "<Automatic>" : configDetail.IpAddress));
			sb.AppendLine("\tTCP Port: " + configDetail.PortNumber);
			sb.AppendLine("\tManufacturer: " + configDetail.DcpMetadata.Manufacturer);
			sb.AppendLine("\tModel Name: " + configDetail.DcpMetadata.ModelName);
			sb.AppendLine("\tModel Number: " + configDetail.DcpMetadata.ModelNumber);
			sb.AppendLine("\tVersion: " + configDetail.DcpMetadata.SoftwareVersion);
			sb.AppendLine("\tSerial #: " + configDetail.DcpMetadata.SerialNumber);
			sb.AppendLine("\tDevice Id: " + configDetail.DcpMetadata.DeviceId);

			LogNotice(sb.ToString());
		}
		/// <summary>
		/// The addresses are read from the wrapper after the server starts and logged as one
		/// notice, one tab-indented line per address.
		/// </summary>
		static void ReportAndSaveTransportAddresses() {
			List<string> addresses = DcpWrapper.DcpWrapper.GetDeviceTransportAddresses();

			var sb = new StringBuilder();
			sb.AppendLine("DCP device addresses: ");
			foreach (string addr in addresses)
				sb.AppendLine($"\t{addr}");

			LogNotice(sb.ToString());
		}

		static void LogNotice(string msg) { Instance.ReportMessage(EMessageLevel.notice, msg); }
		static void LogComment(string msg) { Instance.ReportMessage(EMessageLevel.info, msg); }
		static void ReportWarning(string msg) { Instance.ReportMessage(EMessageLevel.warn, msg); }
		/// <summary>
		/// The IsReported flag means a reply that passes through several layers is logged only
		/// once.
		/// </summary>
		static void ReportError(StdReply reply) {
			if (reply.IsReported)
				return;

			Instance.ReportMessage(EMessageLevel.error, reply.ErrorMessage);
			reply.IsReported = true;
		}

		/// <summary>
		/// When there are no subscribers, the null-conditional call drops the message without
		/// error.
		/// </summary>
		public void ReportMessage(EMessageLevel level, string msg) {
			_reportMessage?.Invoke(level, msg);
		}
	}

	public delegate void ReportMessageDelegate(EMessageLevel level, string msg);
}
