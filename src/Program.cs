/*
 * Entry point of a background process. It either monitors process performance (type "hw-perf") or
 * runs hardware benchmarking, and then idles until ShouldStop becomes true. ShouldStop is the
 * shared flag: the Ixnevia watchdog task sets it, the named stop event sets it in performance
 * mode, and a failed monitor start sets it at once. s_Logger stays null until InitLogging runs, so
 * logging has to be set up before anything logs. After the loop, the chosen manager is stopped and
 * the process exits with code 0.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CommandLine;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;

namespace LorreTo
{
	public class Program
	{
		private static ILogger s_Logger;

		public static bool ShouldStop { get; set; }

		private static EventWaitHandle _stopBenchmarkProcessEvent;

		[STAThread]
		public static void Main(string[] args)
		{
			// Stores the starting culture in CultureHelper before invariant culture becomes the
			// default for threads.
			CultureHelper.OriginalCulture = CultureInfo.CurrentCulture;
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
			Application.ThreadException += ApplicationOnThreadException;
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

			// If parsing fails or throws, the defaults stay in place. The warning is held back
			// because no logger exists yet.
			var options = new BenchmarkingCommandLine();
			string parseWarning = null;

			try
			{
				Parser.Default
					.ParseArguments<BenchmarkingCommandLine>(args)
					.WithParsed(x => options = x)
					.WithNotParsed(x => parseWarning = "Failed to parse benchmarking cmd line args " + x);
			}
			catch
			{
				// Do nothing
			}

			// Must come after parsing, because the log folder comes from the arguments, and before
			// any use of s_Logger.
			InitLogging(options.LogFolder);
			if (parseWarning != null)
			{
				s_Logger.LogWarning(parseWarning);
			}
			s_Logger.LogInfo("Lorreto started from: " + Assembly.GetCallingAssembly().Location);
			s_Logger.LogInfo("Command line: " + string.Join(" ", args));

			StartIxneviaWatchDog(options.IxneviaPID);


			// Any other type, including none, selects benchmarking.
			bool isPerformanceMode = (options.type == "hw-perf");

			if (isPerformanceMode)
			{
				try
				{
					// Start process perforamnce manager
					StartWaitStopPerformanceListerner();
					// StartWaitStopPerformanceListerner catches its own errors, so a throw here
					// comes from StartMonitor. It sets ShouldStop, the loop below ends at once,
					// and StopMonitor still runs.
					ProcessPerformanceManager.StartMonitor(options.LogFolder);
				}
				catch (Exception ex)
				{
					s_Logger.LogErrorEx("Fail to start process performance monitor", ex);
					ShouldStop = true;
				}
			}
			else
			{
				BenchmarkingManager.Init(false);
			}

			// Polls every 500 ms. The flag is set from the watchdog task or from the stop-event
			// callback on a pool thread.
			while (!ShouldStop)
			{
				Thread.Sleep(500);
			}

			s_Logger.LogInfo("Stopping benchmarking.");
			// The same mode flag picks the shutdown path, so each path stops only the manager that
			// was started.
			if (!isPerformanceMode)
			{
				BenchmarkingManager.Stop();
				s_Logger.LogInfo("Lorreto finished.");
			}
			else
			{
				s_Logger.LogInfo("Stopping monitor.");
				ProcessPerformanceManager.StopMonitor();
			}
			try
			{
				// Do strong kill in case process won't end
				Environment.Exit(0);
			}
			catch
			{

			}

		}

		/// <summary>
		/// Polls HasExited on a pool task every 500 ms. When Ixnevia exits, the task sets
		/// ShouldStop, waits 2 s, and then kills this process whether or not the main thread has
		/// finished shutting down. Any exception, such as being unable to read HasExited, silently
		/// ends the watchdog.
		/// </summary>
		private static void StartIxneviaWatchDog(int ixneviaPID)
		{
			var ixneviaProcess = GetIxneviaProcess(ixneviaPID);

			if (ixneviaProcess != null)
			{
				s_Logger.LogInfo("Starting watchdog: " + ixneviaProcess.Id);
				Task.Run(() =>
				{
					try
					{
						// Polled: Mono's WaitForExit returns at once for a process that is not its child.
						while (!ixneviaProcess.HasExited)
						{
							Thread.Sleep(500);
						}

						s_Logger.LogWarning("Ixnevia process terminated, shutting down...");
						ShouldStop = true;
						// Delay self kill, holding the log file locks for a while
						Thread.Sleep(2000);
						Process.GetCurrentProcess().Kill();
					}
					catch
					{
						// Do nothing
					}
				});
			}
			else
			{
				s_Logger.LogWarning("fail Starting watchdog.");
			}
		}

		/// <summary>
		/// Creates a global auto-reset event named after this process ID, which grants full control
		/// to everyone so another process can signal it. For example, PID 4321 gives
		/// Global\Ixnevia.Benchmark.Stop.4321. The wait is registered once with no timeout, so only
		/// the first signal is handled. A failure is only logged, and the process can then still
		/// stop through the watchdog.
		/// </summary>
		private static void StartWaitStopPerformanceListerner()
		{
			try
			{
				var curProcessId = Process.GetCurrentProcess().Id;
				var eventName = $@"Global\Ixnevia.Benchmark.Stop.{curProcessId}";
				var waitHandleSecurity = new EventWaitHandleSecurity();
				waitHandleSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null)
					, EventWaitHandleRights.FullControl, AccessControlType.Allow));
				_stopBenchmarkProcessEvent =
					new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out _, waitHandleSecurity);

				ThreadPool.RegisterWaitForSingleObject(_stopBenchmarkProcessEvent, OnStopPerforamnceEvent,
					null, -1, true);
			}
			catch (Exception ex)
			{
				s_Logger.LogErrorEx("Fail to create benchmark stop event", ex);
			}
		}

		/// <summary>
		/// timedOut is always false here, because the wait was registered with an infinite timeout.
		/// </summary>
		private static void OnStopPerforamnceEvent(object state, bool timedOut)
		{
			try
			{
				ShouldStop = true;
				s_Logger.LogInfo("Stop benchmark process singled");
			}
			catch
			{
			}
		}

		/// <summary>
		/// Prefers the given PID and falls back to the first "Ixnevia" process when the PID is zero
		/// or less. Any exception returns null, including a PID that isn't running, and then no
		/// name lookup happens.
		/// </summary>
		private static Process GetIxneviaProcess(int ixneviaPID)
		{
			try
			{
				Process ixneviaProcess = null;
				if (ixneviaPID > 0)
				{
					ixneviaProcess = Process.GetProcessById(ixneviaPID);
				}

				if (ixneviaProcess == null)
				{
					ixneviaProcess = Process.GetProcessesByName("Ixnevia").FirstOrDefault();
				}

				return ixneviaProcess;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Logs only. In CatchException mode, a UI-thread exception does not end the process.
		/// </summary>
		private static void ApplicationOnThreadException(object i_Sender, ThreadExceptionEventArgs i_ThreadExceptionEventArgs)
		{
			s_Logger.LogError("ApplicationOnThreadException: " + i_ThreadExceptionEventArgs.Exception?.ToString());
		}

		/// <summary>
		/// ExceptionObject need not be an Exception, so details are logged only when it is one.
		/// </summary>
		private static void CurrentDomainOnUnhandledException(object i_Sender, UnhandledExceptionEventArgs i_UnhandledExceptionEventArgs)
		{
			if (i_UnhandledExceptionEventArgs.ExceptionObject is Exception ex)
			{
				s_Logger.LogError("CurrentDomainOnUnhandledException: " + ex.ToString());
			}
			else
			{
				s_Logger.LogError("CurrentDomainOnUnhandledException");
			}
		}

		/// <summary>
		/// An empty folder falls back to CommonApplicationData\Ixnevia\Log. The logger is still
		/// fetched if init throws.
		/// </summary>
		private static void InitLogging(string logFolder)
		{
			try
			{
				// Init log
				if (string.IsNullOrEmpty(logFolder))
				{
					logFolder = System.IO.Path.Combine(
						System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixnevia"),
						"Log");
				}
				LogHelper.InitLogger(logFolder, "LorreTo");
			}
			catch
			{
				// Do nothing
			}

			s_Logger = LogHelper.GetLogger();
		}
	}
}
