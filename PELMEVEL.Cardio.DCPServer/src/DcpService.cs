using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using PELMEVEL.Cardio.DCPServer.Common;
using PELMEVEL.Cardio.DCPServerBL;
using PELMEVEL.Cardio.General;
using static PELMEVEL.Cardio.General.Logger;

namespace PELMEVEL.Cardio.DCPServer {
	/// <summary>
	/// The Windows service that runs DcpWorker on a worker thread: initialize, then accept and
	/// serve until stopped; after a failed start or a faulted run, stop the DCP, wait and try again.
	/// </summary>
	public class DcpService : ServiceBase {
		public const string DcpServiceName = "DcpServer";
		private const string _logFileName = "DcpServer.log";
		private static readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(5);
		private static bool _isLoggerSetUp;

		private CancellationTokenSource _cancel;
		private Thread _worker;

		public DcpService() {
			ServiceName = DcpServiceName;
		}

		/// <summary>
		/// The same work as the service, with its messages on the console too; stops on Enter or
		/// Ctrl+C.
		/// </summary>
		public static void RunInConsole(string[] args) {
			var stopped = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
			DcpWorker.Instance.OnReportMessage += (level, msg) => Console.WriteLine(level + ": " + msg);

			var service = new DcpService();
			service.OnStart(args);
			Console.WriteLine("DCP server running; press Enter or Ctrl+C to stop.");
			new Thread(() => { Console.ReadLine(); stopped.Set(); }) { IsBackground = true }.Start();
			stopped.WaitOne();
			service.OnStop();
		}

		protected override void OnStart(string[] args) {
			GetDcpServerConfigReply config = ConfigOps.GetDcpServerConfig();
			SetUpLogger(config.CaSysConfigDetl);

			_cancel = new CancellationTokenSource();
			CancellationToken token = _cancel.Token;
			_worker = new Thread(() => Run(config.DcpServerConfigDetl, token)) { IsBackground = true };
			_worker.Start();
		}

		protected override void OnStop() {
			_cancel.Cancel();
			_worker.Join();
			DcpWorker.StopDcp();
		}

		private static void SetUpLogger(CaSysConfigDetl caSysConfig) {
			if (_isLoggerSetUp)
				return;
			Logger.Setup(new Logger.SetupParams {
				LogFileName = Path.Combine(caSysConfig.AppDataFolder, _logFileName),
				MessageLevel = caSysConfig.LogLevel,
				MaxLogFiles = caSysConfig.MaxLogFiles,
				MaxLogFileSize = caSysConfig.MaxLogFileSize
			});
			DcpWorker.Instance.OnReportMessage += Logger.DoLog;
			_isLoggerSetUp = true;
		}

		private static void Run(DcpServerConfigDetl configDetl, CancellationToken token) {
			while (!token.IsCancellationRequested) {
				// The device has just powered on, or comes back after a fault.
				configDetl.DcpMetadata.IncrementBootSequence();
				StdReply reply = DcpWorker.Initialize(configDetl);
				if (reply.IsSuccess)
					reply = DcpWorker.RunInstance(token);
				if (reply.IsSuccess)
					continue;

				if (!reply.IsReported)
					DcpWorker.Instance.ReportMessage(EMessageLevel.error, reply.ErrorMessage);
				DcpWorker.StopDcp();
				token.WaitHandle.WaitOne(_retryDelay);
			}
		}
	}
}
