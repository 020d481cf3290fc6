/*
 * Checks the model classes, the timer, the logger and the pipe server one rule at a time, without
 * starting LorreTo.exe. OpenHardwareMonitor hardware and sensors are replaced by fakes whose only
 * data is what each test sets, so rounding, units, speeds and GPU modes can be traced from known
 * values. The logger and pipe-server tests run in this process. They use Helper's shared
 * in-process log folder and, for the throw before initialisation, a fresh AppDomain whose statics
 * are untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IxneVia.BL.Communication;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.SharedFramework;
using LorreTo.Model;
using LorreTo.Utils;
using Newtonsoft.Json;
using OpenHardwareMonitor.Hardware;
using Xunit;

namespace LorreTo.Tests
{
	/// <summary>
	/// The rules that the reports and the pipe rest on.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Hardware that only carries a name and a type: it has no sensors, no sub-hardware and no
		/// parent, and Update, Accept and the sensor events do nothing.
		/// </summary>
		private class FakeHardware : IHardware
		{
			public string Name { get; set; }

			public HardwareType HardwareType { get; set; }

			public ISensor[] Sensors => new ISensor[0];

			public IHardware[] SubHardware => new IHardware[0];

			public IHardware Parent => null;

			public event SensorEventHandler SensorAdded { add { } remove { } }

			public event SensorEventHandler SensorRemoved { add { } remove { } }

			public void Update()
			{
			}

			public void Accept(IVisitor i_Visitor)
			{
			}
		}

		/// <summary>
		/// A sensor whose readings are set directly; a null Value, Min or Max is a missing reading.
		/// </summary>
		private class FakeSensor : ISensor
		{
			public IHardware Hardware { get; set; }

			public SensorType SensorType { get; set; }

			public string Name { get; set; }

			public float? Value { get; set; }

			public float? Min { get; set; }

			public float? Max { get; set; }
		}

		/// <summary>
		/// Lets a test feed a message to the server's receive handler with a null sender, without
		/// any pipe.
		/// </summary>
		private class ProbeServer : BenchmarkPipeServer
		{
			public void Receive(object i_Message) => ClientOnReceiveMessage(null, i_Message);
		}

		[Fact]
		public void GpuMode_IsSingleForOneGpu_SliForTwoNvidia_CrossFireWithAnAti()
		{
			// Builds a composite holding one GPU per given hardware type and reads its Mode.
			string mode(params HardwareType[] i_Types) => new CompositeGpuInfo
			{
				Gpus = i_Types.Select(x => new GpuInfo { Hardware = new FakeHardware { HardwareType = x } }).ToList()
			}.Mode;

			Assert.Equal("Single", mode(HardwareType.GpuNvidia));
			// Two Nvidia cards give SLI; one Nvidia with one Ati gives CrossFire.
			Assert.Equal("SLI", mode(HardwareType.GpuNvidia, HardwareType.GpuNvidia));
			Assert.Equal("CrossFire", mode(HardwareType.GpuNvidia, HardwareType.GpuAti));
		}

		[Fact]
		public void GpuMaxSpeeds_AreTheHighestMaxOfTheirClocks_OrNull()
		{
			GpuInfo gpu = new GpuInfo();
			// With no sensors both speeds are null, not zero.
			Assert.Null(gpu.MaxClockSpeed);
			Assert.Null(gpu.MaxMemorySpeed);

			// Clock sensors are told apart by Name: the two GPU Core maxima, 900 and 1200, give a
			// clock speed of 1200, and GPU Memory's 5000 becomes the memory speed.
			gpu.AddSensor(new FakeSensor { SensorType = SensorType.Clock, Name = "GPU Core", Max = 900 });
			gpu.AddSensor(new FakeSensor { SensorType = SensorType.Clock, Name = "GPU Core", Max = 1200 });
			gpu.AddSensor(new FakeSensor { SensorType = SensorType.Clock, Name = "GPU Memory", Max = 5000 });
			Assert.Equal(1200, gpu.MaxClockSpeed);
			Assert.Equal(5000, gpu.MaxMemorySpeed);
		}

		[Fact]
		public void Sensors_LandInTheListOfTheirType_WithItsUnit_AndLeaveByInstance()
		{
			CpuInfo cpu = new CpuInfo();
			// Each sensor type that has a list, paired with that list on the CpuInfo and the unit
			// its entries get.
			var expected = new (SensorType Type, Func<List<SensorInfo>> List, string Unit)[]
			{
				(SensorType.Voltage, () => cpu.Voltages, "V"), (SensorType.Clock, () => cpu.Clocks, "MHz"),
				(SensorType.Temperature, () => cpu.Temperatures, "°C"), (SensorType.Load, () => cpu.Load, "%"),
				(SensorType.Fan, () => cpu.Fans, "RPM"), (SensorType.Control, () => cpu.Controls, "%"),
				(SensorType.Data, () => cpu.Data, "GB"), (SensorType.Power, () => cpu.Powers, "W")
			};
			// Factor, Flow and Level go in first and must land in no list; the count at the end
			// shows it.
			foreach (SensorType ignored in new[] { SensorType.Factor, SensorType.Flow, SensorType.Level })
			{
				cpu.AddSensor(new FakeSensor { SensorType = ignored });
			}

			foreach (var type in expected)
			{
				// Two sensors share a type and a name; RemoveSensor must take out the very
				// instance passed and leave the other.
				FakeSensor sensor = new FakeSensor { SensorType = type.Type, Name = "same" };
				cpu.AddSensor(sensor);
				cpu.AddSensor(new FakeSensor { SensorType = type.Type, Name = "same" });
				Assert.Equal(new[] { type.Unit, type.Unit }, type.List().Select(x => x.UnitName));
				cpu.RemoveSensor(sensor);
				Assert.NotSame(sensor, type.List().Single().Sensor);
			}

			// Eight types with one sensor left in each list: the sum is 8 only if the three
			// ignored types added nothing.
			Assert.Equal(expected.Length, expected.Sum(x => x.List().Count));
		}

		[Fact]
		public void SensorInfo_RoundsToFourDecimalsAwayFromZero_AndKeepsAMissingReadingNull()
		{
			// 0.03125 is exact in a float and lies halfway at four decimals, so it rounds away
			// from zero to 0.0313, and -0.03125 to -0.0313.
			SensorInfo info = new SensorInfo { Sensor = new FakeSensor { Value = 0.03125f, Min = -0.03125f, Max = null } };
			Assert.Equal(0.0313f, info.Value);
			Assert.Equal(-0.0313f, info.Min);
			// A null reading stays null.
			Assert.Null(info.Max);
		}

		[Fact]
		public void EmptySensorLists_AreLeftOutOfTheJson()
		{
			CpuInfo cpu = new CpuInfo { Name = "cpu" };
			// Load gets one sensor while every other list stays empty; the resolver keeps Load in
			// the JSON and leaves Voltages out.
			cpu.AddSensor(new FakeSensor { SensorType = SensorType.Load, Name = "CPU Total" });
			string json = JsonConvert.SerializeObject(cpu, new JsonSerializerSettings { ContractResolver = new IgnoreEmptySensorListsResolver() });
			Assert.Contains("\"Load\"", json);
			Assert.DoesNotContain("\"Voltages\"", json);
		}

		[Fact]
		public void ProcessUsage_TopCpuIsTheFirstTen_TopMemoryRanksAllByWorkingSet()
		{
			ProcessUsageInfo usage = new ProcessUsageInfo
			{
				Processes = Enumerable.Range(1, 12).Select(x => new ProcessInfo { Id = x, PrivateWorkingSet = (ulong)x }).ToList()
			};
			// TopCpuUsage is the first ten in list order, ids 1 to 10; TopMemoryUsage is the ten
			// largest working sets, largest first, so 12 down to 3.
			Assert.Equal(Enumerable.Range(1, 10), usage.TopCpuUsage.Select(x => x.Id));
			Assert.Equal(Enumerable.Range(3, 10).Reverse(), usage.TopMemoryUsage.Select(x => x.Id));
		}

		[Fact]
		public void BatteryStatus_HasTextForKnownCodes_AndUnknownFor10AndOthers()
		{
			// Status 6 reads Charging; 10 and 42 both read Unknown.
			Assert.Equal("Charging", new BatteryInfo { Status = 6 }.StatusDescription);
			Assert.Equal("Unknown", new BatteryInfo { Status = 10 }.StatusDescription);
			Assert.Equal("Unknown", new BatteryInfo { Status = 42 }.StatusDescription);
		}

		[Fact]
		public void TotalRam_IsAvailablePlusUsed_RoundedAwayFromZero()
		{
			OpenHardwareMonitor.Hardware.RAM.GenericRAM ram = new OpenHardwareMonitor.Hardware.RAM.GenericRAM();
			ram.availableMemory.Value = 8.25f;
			ram.usedMemory.Value = 8.25f;
			// 8.25 + 8.25 = 16.5, which rounds away from zero to 17 rather than to the even 16.
			Assert.Equal(17, new CompositeMemoryInfo { Memory = new List<MemoryInfo> { new MemoryInfo { Hardware = ram } } }.TotalRam);
		}

		[Fact]
		public void Timer_WithoutReentrance_SkipsTicksWhileTheHandlerRuns_AndStops()
		{
			int calls = 0, running = 0, mostRunning = 0;
			// Ticks every 20 ms while each run of the handler takes 150 ms, so without reentrance
			// the runs must not overlap.
			ExtendedTimer timer = new ExtendedTimer { IntervalMilli = 20, AllowReentrant = false };
			timer.OnTimer += (i_Sender, i_Args) =>
			{
				Interlocked.Increment(ref calls);
				// running counts the handlers under way; the most ever seen must stay 1.
				mostRunning = Math.Max(mostRunning, Interlocked.Increment(ref running));
				Thread.Sleep(150);
				Interlocked.Decrement(ref running);
			};
			timer.StartNow();
			// About four 150 ms runs fit in 500 ms, hence the range 2 to 5 below.
			Thread.Sleep(500);
			timer.Stop();
			// 200 ms covers a 150 ms run still going at Stop; the count taken then must not grow
			// over the next 300 ms.
			Thread.Sleep(200);
			int callsAtStop = calls;
			Thread.Sleep(300);

			Assert.Equal(1, mostRunning);
			Assert.InRange(callsAtStop, 2, 5);
			Assert.Equal(callsAtStop, calls);
		}

		[Fact]
		public void Logger_ThrowsBeforeInit_ThenWritesToTheNamedFile()
		{
			// A new AppDomain starts with LogHelper's statics unset, so GetLogger there must
			// throw, whatever this domain has already initialised.
			AppDomain fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				fresh.DoCallBack(() => Assert.Throws<InvalidOperationException>(() => LogHelper.GetLogger()));
			}
			finally
			{
				AppDomain.Unload(fresh);
			}

			// The Log subfolder does not exist yet; the warning is read back from Rules.log, named
			// by InitLogger's second argument.
			string folder = Path.Combine(Helper.NewFolder(), "Log");
			LogHelper.InitLogger(folder, "Rules");
			LogHelper.GetLogger().LogWarning("a warning");
			Assert.Contains("a warning", File.ReadAllText(Path.Combine(folder, "Rules.log")));
		}

		[Fact]
		public void PipeServer_DropsStringsNullsAndUnnamedCalls_WithoutCallingAnything()
		{
			// The bad-message line is read back from LorreTo.log in Helper's shared in-process
			// folder.
			LogHelper.InitLogger(Helper.InProcessLogFolder, "LorreTo");
			ProbeServer server = NewServer();
			// None of these four may call a method: null, a bare string, and calls with a null or
			// empty name are dropped, and ShouldStop staying false shows the string Die did not
			// act.
			foreach (object message in new object[] { null, "Die", new PipeMessageArgs { MethodName = null }, new PipeMessageArgs { MethodName = "" } })
			{
				server.Receive(message);
			}

			Assert.False(Program.ShouldStop);
			server.Receive(new PipeMessageArgs { MethodName = "NoSuchMethod" });
			// Exactly one bad-message line is expected in the shared log, the one for
			// NoSuchMethod; Substring cuts the log's own prefix from it.
			Assert.Equal(new[] { "Received bad message: NoSuchMethod" },
				File.ReadAllLines(Path.Combine(Helper.InProcessLogFolder, "LorreTo.log")).Where(x => x.Contains("Received bad message")).Select(x => x.Substring(x.IndexOf("Received"))));
		}

		/// <summary>
		/// Apart from the caller, so that BenchmarkPipeServer's type is first touched after
		/// InitLogger.
		/// </summary>
		private static ProbeServer NewServer() => new ProbeServer();
	}
}
