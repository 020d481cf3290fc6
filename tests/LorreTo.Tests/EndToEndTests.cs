/*
 * Runs LorreTo.exe as a child process through Helper, which gives each run its own log folder,
 * talks to it over the named pipe as the dock would, and kills every process it started when
 * disposed. Most tests start the helper with a mode or a watched process id on its command line.
 * They then check what comes back over the pipe, what lands in its logs, or how it exits. The
 * hardware tests point STUB_SYSROOT at a tree of files built by Helper.MakeTree, so the GPU,
 * battery, memory-module and power-plan readings come from known text. The last test runs
 * BenchmarkingManager inside this process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IxneVia.Client.CommonUtils.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorreTo.Tests
{
	/// <summary>
	/// LorreTo in each of its modes, driven as its callers drive it.
	/// </summary>
	public class EndToEndTests
	{
		/// <summary>
		/// The card0 device folder, relative to the made-up tree's root; both GPU tests write their
		/// card files here.
		/// </summary>
		private const string k_NvidiaCard = "sys/class/drm/card0/device/";

		[Fact]
		public void BenchmarkMode_PingsTheDock_AnswersPing_SurvivesABadMessage_AndDies()
		{
			using (Helper helper = new Helper())
			{
				// The helper is started before Connect, which waits up to 30 s for its pipe; the
				// first call expected from the helper is Ping.
				helper.Start();
				helper.Connect();
				Assert.NotNull(helper.WaitFor("Ping"));
				// The unknown method goes out before Ping, so the Pong that follows shows the
				// helper kept reading after it logged the bad message.
				helper.Send("NoSuchMethod");
				helper.Send("Ping");
				Assert.NotNull(helper.WaitFor("Pong"));
				Assert.Contains("Received bad message: NoSuchMethod", helper.Log);
				Assert.Contains("Lorreto started from", helper.Log);

				helper.Send("Die");
				// Die must end the process within 15 s with exit code 0.
				Assert.True(helper.Process.WaitForExit(15000));
				Assert.Equal(0, helper.Process.ExitCode);
			}
		}

		[Fact]
		public void HardwareReport_CarriesThisMachineAndAMadeUpTree_UntilStopped()
		{
			// Each pair is a file path and its text; the two entries under dmi/entries are
			// expected below as two memory modules, even though their raw files hold nothing.
			string sysRoot = Helper.MakeTree(
				k_NvidiaCard + "vendor", "0x10de",
				k_NvidiaCard + "device", "0x2204",
				k_NvidiaCard + "mem_info_vram_total", "2147483648",
				k_NvidiaCard + "pp_dpm_sclk", "0: 300Mhz\n1: 1500Mhz *\n",
				k_NvidiaCard + "pp_dpm_mclk", "0: 400Mhz *\n1: 9500Mhz\n",
				"sys/class/power_supply/BAT0/type", "Battery",
				"sys/class/power_supply/BAT0/status", "Charging",
				"sys/class/power_supply/BAT0/capacity", "64",
				"sys/firmware/dmi/entries/17-0/raw", "",
				"sys/firmware/dmi/entries/17-1/raw", "",
				"sys/devices/system/cpu/cpu0/cpufreq/scaling_governor", "performance");
			using (Helper helper = new Helper())
			{
				helper.Start("", sysRoot);
				helper.Connect();
				// 500 is the call's single argument, the same value ReportGpus passes to
				// StartQueryingHardware in-process.
				helper.Send("StartQueryingHardware", 500);
				Assert.NotNull(helper.WaitFor("OnSystemHardwareInfoReady"));
				// The first report only has to arrive; the one parsed is the next, so the checks
				// run against a later round of readings.
				JObject report = JObject.Parse((string)helper.WaitFor("OnSystemHardwareInfoReady").Args[0]);

				Assert.Equal(Environment.ProcessorCount, (int)report["Cpus"][0]["NumCores"]);
				Assert.Contains(report["Cpus"][0]["Load"], x => (string)x["Name"] == "CPU Total");
				Assert.True((int)report["Memory"]["TotalRam"] > 0);
				Assert.Equal(2, (int)report["Memory"]["NumOfMemoryModules"]);
				// The scaling_governor text performance is expected to come out as the power plan
				// High performance.
				Assert.Equal("High performance", (string)report["General"]["PowerPlan"]);
				Assert.NotEmpty(report["Hdds"]);
				JToken gpu = report["Gpus"]["Gpus"].Single();
				// mem_info_vram_total is in bytes: 2147483648 / 1024 / 1024 = 2048.
				Assert.Equal(2048, (int)gpu["TotalRam"]);
				// The speeds follow the level marked with *, not the highest: memory lists 9500,
				// yet 400 is expected.
				Assert.Equal(1500, (double)gpu["MaxClockSpeed"]);
				Assert.Equal(400, (double)gpu["MaxMemorySpeed"]);
				Assert.Equal("Single", (string)report["Gpus"]["Mode"]);
				Assert.Equal("Charging", (string)report["BatteriesInfo"][0]["StatusDescription"]);
				Assert.Equal(64, (int)report["BatteriesInfo"][0]["PercentageLeft"]);

				helper.Send("StopQueryingHardware");
				// After the stop, one report may already be in flight, so it is drained for up to
				// 1 s; after that, no report may come for 2 s.
				helper.WaitFor("OnSystemHardwareInfoReady", 1000); // a report already on its way
				Assert.Null(helper.WaitFor("OnSystemHardwareInfoReady", 2000));
			}
		}

		[Fact]
		public void ProcessReport_RanksABusyProcessAboveAnIdleOne_AndAnIdleLargeOneFirstByMemory()
		{
			using (Helper helper = new Helper())
			{
				// yes writing to /dev/null keeps a core busy while sleep stays idle; exec makes
				// the shell's process id the busy one's.
				Process busy = helper.Run("sh", "-c \"exec yes > /dev/null\"");
				Process idle = helper.Run("sleep", "60");
				string ready = Path.Combine(helper.Folder, "ready");
				// python3 holds 256 << 20 = 268435456 bytes and then creates the ready file, so
				// the helper starts only once that memory is in use.
				Process large = helper.Run("python3", "-c \"import time; b = b'x' * (256 << 20); open('" + ready + "', 'w'); time.sleep(60)\"");
				Assert.True(Helper.WaitUntil(() => File.Exists(ready)));
				helper.Start();
				helper.Connect();
				helper.Send("StartQueryingProcesses", 500);
				JObject report = JObject.Parse((string)helper.WaitFor("OnProcessUsageInfoReady").Args[0]);
				Assert.Equal(large.Id, (int)report["TopMemoryUsage"][0]["Id"]);
				JToken[] top = report["TopCpuUsage"].ToArray();

				int busyRank = Array.FindIndex(top, x => (int)x["Id"] == busy.Id);
				// TopCpuUsage holds at most ten entries, so the busy process must be among them,
				// with over 50 percent.
				Assert.InRange(busyRank, 0, 9);
				Assert.True((double)top[busyRank]["PrecentProcessorTime"] > 50);
				// No idle process may rank above the busy one.
				Assert.DoesNotContain(top.Take(busyRank), x => (int)x["Id"] == idle.Id);
			}
		}

		[Fact]
		public void Watchdog_EndsTheHelperWhenTheDockEnds()
		{
			using (Helper helper = new Helper())
			{
				// A sleep process plays the dock; -p hands its id to the helper's watchdog.
				Process dock = helper.Run("sleep", "60");
				helper.Start("-p " + dock.Id);
				// The dock is killed only after the log shows the watchdog has started, so the
				// watchdog is there to see it end.
				Assert.True(Helper.WaitUntil(() => helper.Log.Contains("Starting watchdog: " + dock.Id)));
				dock.Kill();
				// The helper must then exit on its own within 15 s and log that it finished.
				Assert.True(helper.Process.WaitForExit(15000));
				Assert.Contains("Lorreto finished.", helper.Log);
			}
		}

		[Fact]
		public void HwPerfMode_LogsBusyProcesses_UntilTheDockEnds()
		{
			using (Helper helper = new Helper())
			{
				Process dock = helper.Run("sleep", "60");
				Process busy = helper.Run("sh", "-c \"exec yes > /dev/null\"");
				// -t hw-perf selects the monitoring mode, whose ProcessMonitor.log lines carry a
				// process id followed by its name, so the busy process shows as " id yes ".
				// WaitUntil treats a log not yet written as false.
				helper.Start("-t hw-perf -p " + dock.Id);
				string monitorLog = Path.Combine(helper.Folder, "ProcessMonitor.log");
				Assert.True(Helper.WaitUntil(() => File.ReadAllLines(monitorLog).Any(x => x.Contains(" " + busy.Id + " yes "))));
				dock.Kill();
				Assert.True(helper.Process.WaitForExit(15000));
				Assert.Contains("Stopping monitor.", helper.Log);
			}
		}

		/// <summary>
		/// In the caller's own process, as that mode's caller runs it: with a made-up AMD card the
		/// subscribers get that GPU alone.
		/// </summary>
		[Fact]
		public void GpuOnlyMode_SendsTheGpusToTheSubscribers()
		{
			// Vendor 0x1002 and device 0x73bf are expected back as the GPU name AMD 0x1002:0x73bf.
			string sysRoot = Helper.MakeTree(k_NvidiaCard + "vendor", "0x1002", k_NvidiaCard + "device", "0x73bf");
			// STUB_SYSROOT is set for this whole process and cleared once the report is in.
			Environment.SetEnvironmentVariable("STUB_SYSROOT", sysRoot);
			// Same folder and name as the other in-process test, since a class may keep the logger
			// it first got.
			LogHelper.InitLogger(Helper.InProcessLogFolder, "LorreTo");
			string report = ReportGpus();
			Environment.SetEnvironmentVariable("STUB_SYSROOT", null);

			JObject gpus = JObject.Parse(report);
			Assert.Equal("AMD 0x1002:0x73bf", (string)gpus["Gpus"]["Gpus"].Single()["Name"]);
			// Only the GPUs are filled: CPUs and memory modules are empty and General is null.
			Assert.Empty(gpus["Cpus"]);
			Assert.Empty(gpus["Memory"]["Memory"]);
			Assert.Equal(JTokenType.Null, gpus["General"].Type);
		}

		/// <summary>
		/// Apart from the caller, so that BenchmarkingManager's type is first touched after
		/// InitLogger.
		/// </summary>
		private static string ReportGpus()
		{
			string report = null;
			BenchmarkingManager.Init(true);
			// Only the first report is kept; later events leave it as it is.
			BenchmarkingManager.GpuInfoReady += x => report = report ?? x;
			BenchmarkingManager.StartQueryingHardware(500);
			// If no report comes within 30 s, null is returned and parsing it in the caller fails
			// the test.
			Helper.WaitUntil(() => report != null);
			BenchmarkingManager.StopQueryingHardware();
			return report;
		}
	}
}
