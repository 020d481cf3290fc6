/*
 * Gathers machine statistics on three timers and ships them as JSON, either over the static
 * BenchmarkPipeServer or, in GPU-only mode, through the GpuInfoReady delegate. Init starts the
 * pipe server unless GPU-only mode is on, and wires the timers. A later StartQueryingHardware
 * opens the OpenHardwareMonitor Computer, whose HardwareAdded events fill s_Hardware with wrapper
 * objects and hook their sensors. The hardware timer serializes s_Hardware and then refreshes
 * sensors and network rates, the perfmon timer refreshes disk speeds, and the process timer reads
 * process data through WmiHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using LorreTo.Helpers;
using LorreTo.Model;
using LorreTo.Utils;
using Newtonsoft.Json;
using OpenHardwareMonitor.Hardware;
using OpenHardwareMonitor.Hardware.CPU;
using OpenHardwareMonitor.Hardware.HDD;
using IxneVia.BL.Communication;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.SharedFramework;

namespace LorreTo
{
    public class BenchmarkingManager : IDisposable
    {
        /// <summary>
        /// Passed to Computer.Accept on each hardware tick to refresh sensor readings.
        /// </summary>
        private static readonly UpdateVisitor s_UpdateVisitor = new UpdateVisitor();
        private static readonly ExtendedTimer s_HardwareTimer = new ExtendedTimer();
        private static readonly ExtendedTimer s_ProcessesTimer = new ExtendedTimer();
        private static readonly ExtendedTimer s_PerfmonTimer = new ExtendedTimer();
        private static readonly Computer s_MyComputer = new Computer();
        private static ILogger s_Logger;
        /// <summary>
        /// Null until the first StartQueryingHardware; the perfmon handler and the JSON builder
        /// both treat null as nothing to do.
        /// </summary>
        private static HashSet<HardwareInfo> s_Hardware;
        private static readonly SystemGeneralInfo s_SystemGeneralInfo = new SystemGeneralInfo();
        private static List<ProcessInfo> s_ProcessesUsage;
        /// <summary>
        /// Created once when the class is first used; Init decides whether it is started.
        /// </summary>
        private static readonly BenchmarkPipeServer s_Server = new BenchmarkPipeServer();
        /// <summary>
        /// _sync is held for a whole hardware tick and NicsLock for a whole network sampling pass,
        /// while removing a disk takes both, so the removal waits for either to finish.
        /// </summary>
        private static readonly object NicsLock = new object();
        private static readonly object _sync = new object();
        /// <summary>
        /// Nullable, so the module count is written as null until RAM hardware has been seen.
        /// </summary>
        private static int? s_NumOfMemoryModules;
        private static bool s_IsHardwareInitialized;
        private static bool s_GpuOnlyMode = false;
        /// <summary>
        /// Set by the first report sent over the pipe so that this event is logged once.
        /// </summary>
        public static bool s_FirstInfoSend = false;

        /// <summary>
        /// Returns the cached logger and fetches it on first use. If fetching throws, logging is
        /// first initialized into Ixnevia\Log under the common application data folder with the
        /// name LorreTo, and the logger is fetched again; a second failure throws.
        /// </summary>
        public static ILogger Logger
        {
            get
            {
                try
                {
                    if (s_Logger != null)
                    {
                        return s_Logger;
                    }

                    s_Logger = LogHelper.GetLogger();
                }
                catch
                {
                    LogHelper.InitLogger(
                        Path.Combine(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Ixnevia"), "Log"),
                        "LorreTo");
                    try
                    {
                        s_Logger = LogHelper.GetLogger();
                    }
                    catch
                    {
                        throw new Exception("Can't open log.");
                    }
                }

                return s_Logger;
            }
        }

        public delegate void GpuInfoReadyEventHandler(string i_GpuInfo);

        /// <summary>
        /// In GPU-only mode each report goes to this delegate instead of the pipe; when it is null
        /// the report is dropped.
        /// </summary>
        public static GpuInfoReadyEventHandler GpuInfoReady;

        /// <summary>
        /// Must run before any Start call because it subscribes the timer handlers; each call adds
        /// the handlers again with +=. The ping handler is attached before Start so that a client
        /// connecting right away still gets it.
        /// </summary>
        public static void Init(bool i_GpuOnlyMode)
        {
            s_GpuOnlyMode = i_GpuOnlyMode;
            if (!i_GpuOnlyMode)
            {
                s_Server.ClientConnected += ServerOnClientConnected;
                Logger.LogInfo("Starting pipe server.");
                s_Server.Start();
            }

            InitializeTimers();
            if (!i_GpuOnlyMode)
            {
                Logger.LogInfo("Pipe server started.");
            }
        }

        private static void ServerOnClientConnected(NamedPipeConnection i_Connection)
        {
            Logger.LogInfo("Client connected, sending ping.");
            // Each new connection receives a Ping through the outgoing API.
            s_Server.BenchmarkToDockApi.Ping();
        }

        public static void Stop()
        {
            s_Server.Stop();
        }

        private static void InitializeTimers()
        {
            // Sets defaults of 60 s for hardware and processes and 5 s for disks, with no
            // overlapping ticks; in GPU-only mode only the hardware timer gets a handler.
            s_HardwareTimer.OnTimer += HardwareTimerOnElapsed;
            s_HardwareTimer.IntervalMilli = 60000;
            s_HardwareTimer.AllowReentrant = false;
            if (s_GpuOnlyMode)
            {
                return;
            }

            s_PerfmonTimer.OnTimer += PerfmonTimerOnElapsed;
            s_PerfmonTimer.IntervalMilli = 5000;
            s_PerfmonTimer.AllowReentrant = false;

            s_ProcessesTimer.OnTimer += ProcessesTimerOnElapsed;
            s_ProcessesTimer.IntervalMilli = 60000;
            s_ProcessesTimer.AllowReentrant = false;
        }

        private static void InitializeHardware()
        {
            try
            {
                // The flag is set before the work, so a failure caught below is not retried by a
                // later start.
                if (s_IsHardwareInitialized)
                {
                    return;
                }

                Logger.LogInfo("Initializing hardware");
                s_IsHardwareInitialized = true;
                s_Hardware = new HashSet<HardwareInfo>();
                // Handlers are attached before Open and before the enable flags change, so no
                // HardwareAdded event raised during those steps is missed.
                s_MyComputer.HardwareAdded += MyComputerOnHardwareAdded;
                s_MyComputer.HardwareRemoved += MyComputerOnHardwareRemoved;
                s_MyComputer.Open();
                s_MyComputer.MainboardEnabled = !s_GpuOnlyMode;
                s_MyComputer.CPUEnabled = !s_GpuOnlyMode;
                s_MyComputer.RAMEnabled = !s_GpuOnlyMode;
                // GPUs are read in GPU-only mode, and otherwise only when GpusInfo.HasAmdGpu is
                // false.
                s_MyComputer.GPUEnabled = s_GpuOnlyMode || !GpusInfo.HasAmdGpu;
                s_MyComputer.HDDEnabled = !s_GpuOnlyMode;

                // Network adapters are added by hand as NicInfo entries: each adapter that is up
                // and is neither loopback nor tunnel at this moment. This runs once, so later
                // adapter changes are not reflected here.
                if (!s_GpuOnlyMode && NetworkInterface.GetIsNetworkAvailable())
                {
                    foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()
                                 .Where(x =>
                                     x.OperationalStatus == OperationalStatus.Up &&
                                     x.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                     x.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                    {
                        s_Hardware.Add(new NicInfo
                        {
                            Name = networkInterface.Name,
                            Description = networkInterface.Description,
                            NetInterface = networkInterface
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Error on InitializeHardware: ", e);
            }
        }

        private static void ProcessesTimerOnElapsed(object i_Sender, EventArgs i_E)
        {
            try
            {
                // The whole process list is replaced each tick and then sent; an empty list sends
                // nothing.
                s_ProcessesUsage = WmiHelper.GetProcessesInfo();
                OnProcessesUsageInfoReady();
            }
            catch (Exception e)
            {
                Logger.LogError("Error on ProcessesTimerOnElapsed: ", e);
            }
        }

        private static void PerfmonTimerOnElapsed(object i_Sender, EventArgs i_EventArgs)
        {
            try
            {
                if (s_Hardware == null)
                {
                    return;
                }

                // The sampling is queued on the thread pool, so the timer's non-reentrant setting
                // covers only the queuing, not the sampling itself.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    try
                    {
                        // ToArray takes a snapshot so a disk can be removed from s_Hardware inside
                        // the loop.
                        foreach (HddInfo hddInfo in s_Hardware.OfType<HddInfo>().ToArray())
                        {
                            // A disk with no drive entries has nothing to sample and is dropped
                            // from the set permanently.
                            if (((AbstractHarddrive) hddInfo.Hardware).driveInfos.Length == 0)
                            {
                                // Uses s_Logger directly; it is already set, because
                                // StartQueryingHardware logs through Logger before any timer
                                // starts.
                                s_Logger.LogWarning("Could not get drive info for: " + hddInfo.Name);
                                // Not while a report is serialized or the NICs are sampled.
                                lock (_sync)
                                lock (NicsLock)
                                {
                                    s_Hardware.Remove(hddInfo);
                                }
                                continue;
                            }

                            // Only the first volume of a disk is sampled, and Substring(0, 2) cuts
                            // a name such as C:\ down to C:.
                            HddUsageInfo hddUsageInfo =
                                PerfmonHelper.GetHddReadWriteSpeeds(
                                    ((AbstractHarddrive) hddInfo.Hardware).driveInfos[0].Name.Substring(0, 2));
                            hddInfo.Usage = hddUsageInfo;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Error on PerfmonTimerOnElapsed_Internal: ", e);
                    }
                });
            }
            catch (Exception e)
            {
                Logger.LogError("Error on PerfmonTimerOnElapsed: ", e);
            }
        }

        private static void HardwareTimerOnElapsed(object i_Sender, EventArgs i_EventArgs)
        {
            // Holding _sync for the whole tick keeps disk removal out while the report is
            // serialized.
            lock (_sync)
            {
                CollectSystemHardwareInfo();
            }
        }

        private static void CollectSystemHardwareInfo()
        {
            try
            {
                // The report is built before Accept refreshes the sensors, so each report carries
                // sensor values from the previous tick and network rates from the pass queued on
                // that tick.
                OnSystemHardwareInfoReady();

                s_MyComputer.Accept(s_UpdateVisitor);
                if (!s_GpuOnlyMode)
                {
                    s_SystemGeneralInfo.PowerPlan = Win32Helper.GetActivePowerPlanName();

                    // Network sampling sleeps, so it runs on the thread pool rather than inside
                    // the tick's _sync lock.
                    ThreadPool.QueueUserWorkItem(x =>
                    {
                        lock (NicsLock)
                        {
                            try
                            {
                                IEnumerable<NicInfo> nicsInfo =
                                    s_Hardware.OfType<NicInfo>();
                                foreach (NicInfo nicInfo in nicsInfo)
                                {
                                    IPv4InterfaceStatistics interfaceStats = nicInfo.NetInterface.GetIPv4Statistics();
                                    long lastBytesSent = interfaceStats.BytesSent;
                                    long lastBytesReceived = interfaceStats.BytesReceived;
                                    Thread.Sleep(500);
                                    IPv4InterfaceStatistics interfaceStatsTo = nicInfo.NetInterface.GetIPv4Statistics();
                                    // Two readings 500 ms apart, doubled, give bytes per second:
                                    // 1,000,000 then 1,250,000 bytes sent gives 250,000 × 2 =
                                    // 500,000. Adapters are sampled one after another, so three
                                    // adapters hold NicsLock for about 1.5 s.
                                    long currentSendSpeed = (interfaceStatsTo.BytesSent - lastBytesSent) * 2;
                                    long currentReceiveSpeed = (interfaceStatsTo.BytesReceived - lastBytesReceived) * 2;
                                    nicInfo.CurrentSendRate = currentSendSpeed;
                                    nicInfo.CurrentReceiveRate = currentReceiveSpeed;
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.LogError("Error on HardwareTimerOnElapsed_Internal: ", e);
                            }
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Error on HardwareTimerOnElapsed: ", e);
            }
        }

        private static void MyComputerOnHardwareAdded(IHardware i_Hardware)
        {
            // Wraps each new top-level device in the matching HardwareInfo type. A CPU also gets a
            // WMI maximum clock speed, looked up by brand string, and its core count, and adding
            // RAM refreshes the module count. Other device types return before any sensor is
            // hooked.
            switch (i_Hardware.HardwareType)
            {
                case HardwareType.CPU:
                    s_Hardware.Add(new CpuInfo
                    {
                        Hardware = i_Hardware,
                        MaxClockSpeed =
                            WmiHelper.GetMaxClockSpeedForCpu((i_Hardware as GenericCPU).cpuid[0][0].BrandString),
                        NumCores = (i_Hardware as GenericCPU).coreCount
                    });
                    break;
                case HardwareType.RAM:
                    s_Hardware.Add(new MemoryInfo {Hardware = i_Hardware});
                    s_NumOfMemoryModules = WmiHelper.NumOfMemoryModules;
                    break;
                case HardwareType.GpuAti:
                case HardwareType.GpuNvidia:
                    s_Hardware.Add(new GpuInfo
                    {
                        Hardware = i_Hardware,
                        TotalRam = WmiHelper.GetTotalRamForGpu(i_Hardware.Name)
                    });
                    break;
                case HardwareType.HDD:
                    s_Hardware.Add(new HddInfo {Hardware = i_Hardware});
                    break;
                case HardwareType.Mainboard:
                    s_Hardware.Add(new MainboardInfo {Hardware = i_Hardware});
                    break;
                case HardwareType.SuperIO:
                case HardwareType.Heatmaster:
                case HardwareType.TBalancer:
                    return;
                default:
                    return;
            }

            // Breadth-first walk over the device and all its sub-hardware: each one gets the
            // sensor event handlers, and its current sensors are registered now through the same
            // handler.
            List<IHardware> hardwares = new List<IHardware> {i_Hardware};
            while (hardwares.Any())
            {
                hardwares[0].SensorAdded += OnSensorAdded;
                hardwares[0].SensorRemoved += OnSensorRemoved;
                foreach (ISensor sensor in hardwares[0].Sensors)
                {
                    OnSensorAdded(sensor);
                }

                hardwares.AddRange(hardwares[0].SubHardware);
                hardwares.RemoveAt(0);
            }
        }

        private static void MyComputerOnHardwareRemoved(IHardware i_Hardware)
        {
            if (i_Hardware.HardwareType == HardwareType.RAM)
            {
                s_NumOfMemoryModules = WmiHelper.NumOfMemoryModules;
            }

            // Entries are disposed before they are removed from the set, and only the top-level
            // device loses its sensor handlers here.
            foreach (HardwareInfo hardwareInfo in s_Hardware.Where(x => x.Hardware == i_Hardware))
            {
                hardwareInfo.Dispose();
            }

            s_Hardware.RemoveWhere(x => x.Hardware == i_Hardware);

            i_Hardware.SensorAdded -= OnSensorAdded;
            i_Hardware.SensorRemoved -= OnSensorRemoved;
        }

        public static void OnSensorAdded(ISensor i_Sensor)
        {
            HardwareInfo hardwareInfo = FindHardwareInfoForSensor(i_Sensor);
            if (hardwareInfo == null)
            {
                return;
            }

            hardwareInfo.AddSensor(i_Sensor);
        }

        public static void OnSensorRemoved(ISensor i_Sensor)
        {
            HardwareInfo hardwareInfo = FindHardwareInfoForSensor(i_Sensor);
            if (hardwareInfo == null)
            {
                return;
            }

            hardwareInfo.RemoveSensor(i_Sensor);
        }

        private static HardwareInfo FindHardwareInfoForSensor(ISensor i_Sensor)
        {
            // Sub-hardware has no entry of its own, so the search climbs the Parent chain; a
            // sensor on a chip below the mainboard resolves to the MainboardInfo. It returns null
            // when no ancestor is tracked, and both sensor handlers then ignore the sensor.
            IHardware currHardware = i_Sensor.Hardware;
            HardwareInfo hardwareInfo = null;
            while (currHardware != null)
            {
                hardwareInfo = s_Hardware.FirstOrDefault(x => x.Hardware == currHardware);
                if (hardwareInfo != null)
                {
                    break;
                }

                currHardware = currHardware.Parent;
            }

            return hardwareInfo;
        }

        public static bool IsCurrentlyQueryingHardware { get; private set; }

        public static bool IsCurrentlyQueryingProcesses { get; private set; }

        public static void StartQueryingProcesses(int i_Interval)
        {
            // Ignored in GPU-only mode, where the process timer has no handler.
            if (IsCurrentlyQueryingProcesses || s_GpuOnlyMode)
            {
                return;
            }

            Logger.LogInfo("Starting to query processes.");

            IsCurrentlyQueryingProcesses = true;
            // The interval can only shrink and never drops below 500 ms. With the default 60,000,
            // a request of 2,000 sets 2,000, a request of 100 sets 500, and 90,000 leaves 60,000.
            // Stopping does not restore the default.
            if (s_ProcessesTimer.IntervalMilli > i_Interval)
            {
                s_ProcessesTimer.IntervalMilli = Math.Max(500, i_Interval);
            }

            s_ProcessesTimer.StartNow();
        }

        public static void StartQueryingHardware(int i_Interval)
        {
            if (IsCurrentlyQueryingHardware)
            {
                return;
            }

            Logger.LogInfo("Starting to query hardware.");

            IsCurrentlyQueryingHardware = true;

            // Hardware is set up on the first start only; later starts reuse it.
            InitializeHardware();

            // Same rule as for processes; this timer also drives network sampling, while disks
            // keep their own 5 s timer.
            if (s_HardwareTimer.IntervalMilli > i_Interval)
            {
                s_HardwareTimer.IntervalMilli = Math.Max(500, i_Interval);
            }

            s_HardwareTimer.StartNow();
            if (!s_GpuOnlyMode)
            {
                s_PerfmonTimer.StartNow();
            }
        }

        public static void StopQueryingHardware()
        {
            if (!IsCurrentlyQueryingHardware)
            {
                return;
            }

            Logger.LogInfo("Stopped querying hardware.");

            IsCurrentlyQueryingHardware = false;
            // Both the hardware and disk timers stop; the Computer stays open and s_Hardware keeps
            // its entries for the next start.
            s_HardwareTimer.Stop();
            s_PerfmonTimer.Stop();
        }

        public static void StopQueryingProcesses()
        {
            if (!IsCurrentlyQueryingProcesses)
            {
                return;
            }

            Logger.LogInfo("Stopped querying processes.");

            IsCurrentlyQueryingProcesses = false;
            s_ProcessesTimer.Stop();
        }

        private static bool s_FirstTimeGettingHardware = false;

        /// <summary>
        /// Builds the report and routes it, to GpuInfoReady in GPU-only mode and to the pipe
        /// otherwise; when no hardware is tracked yet, nothing is sent.
        /// </summary>
        public static void OnSystemHardwareInfoReady()
        {
            if (!s_FirstTimeGettingHardware)
            {
                s_Logger.LogInfo("Received hardware info!");
                s_FirstTimeGettingHardware = true;
            }

            string systemHardwareInfoJson = GenerateSystemHardwareInfoJson();
            if (systemHardwareInfoJson == null)
            {
                return;
            }

            if (s_GpuOnlyMode)
            {
                if (GpuInfoReady != null)
                {
                    GpuInfoReady(systemHardwareInfoJson);
                }
            }
            else
            {
                if (!s_FirstInfoSend)
                {
                    s_FirstInfoSend = true;
                    s_Logger.LogInfo("First hardware info sent.");
                }

                s_Server.BenchmarkToDockApi.OnSystemHardwareInfoReady(systemHardwareInfoJson);
            }
        }

        private static void OnProcessesUsageInfoReady()
        {
            string processUsageInfoJson = GenerateProcessUsageInfoJson();
            if (processUsageInfoJson == null)
            {
                return;
            }

            s_Server.BenchmarkToDockApi.OnProcessUsageInfoReady(processUsageInfoJson);
        }

        private static string GenerateSystemHardwareInfoJson()
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new IgnoreEmptySensorListsResolver()
            };
            // Returns null rather than an empty document when nothing is tracked, so callers send
            // nothing.
            if (s_Hardware == null || !s_Hardware.Any())
            {
                return null;
            }

            if (s_GpuOnlyMode)
            {
                return JsonConvert.SerializeObject(new CompositeHardwareInfo
                {
                    GeneralInfo = null,
                    Hardware = s_Hardware,
                    NumOfMemoryModules = null
                }, Formatting.None, settings);
            }

            return JsonConvert.SerializeObject(new CompositeHardwareInfo
            {
                GeneralInfo = s_SystemGeneralInfo,
                Hardware = s_Hardware,
                NumOfMemoryModules = s_NumOfMemoryModules
            }, Formatting.None, settings);
        }

        private static string GenerateProcessUsageInfoJson()
        {
            if (s_ProcessesUsage == null || !s_ProcessesUsage.Any())
            {
                return null;
            }

            return JsonConvert.SerializeObject(new ProcessUsageInfo {Processes = s_ProcessesUsage});
        }

        /// <summary>
        /// This instance method acts on the shared static Computer, so closing it and detaching the
        /// handlers affects every user of the class.
        /// </summary>
        public void Dispose()
        {
            s_MyComputer.Close();
            s_MyComputer.HardwareAdded -= MyComputerOnHardwareAdded;
            s_MyComputer.HardwareRemoved -= MyComputerOnHardwareRemoved;
        }
    }
}
