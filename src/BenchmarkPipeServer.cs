/*
 * Runs the named-pipe endpoint on the benchmarking side. Each message from the connected client is
 * matched by method name against DockBenchmarkingApi and invoked by reflection, and those methods
 * pass start and stop requests to the static BenchmarkingManager. Outgoing calls go through
 * BenchmarkToDockApi, the BenchmarkDockApi instance that the constructor hands to
 * InvokingProxy.Wrap together with this server. Both API objects live in static fields that each
 * construction replaces.
 */
using IxneVia.BL.Communication;
using IxneVia.BL.Interfaces;
using IxneVia.Client.CommonUtils.Logging;
using System;
using System.Linq;
using System.Security;

namespace LorreTo
{
    internal class BenchmarkPipeServer : NamedPipeServer, IDisposable
    {
        private static readonly ILogger s_Logger = LogHelper.GetLogger();
        /// <summary>
        /// These are static, so every instance shares them, and the constructor overwrites both
        /// each time a server is built.
        /// </summary>
        private static DockBenchmarkingApi s_DockBenchmarkingAPI;
        private static BenchmarkDockApi s_BenchmarkDockApi;

        // create pipe's API methods
        public BenchmarkPipeServer() : base(Consts.k_BenchmarkPipeName)
        {
            s_BenchmarkDockApi = InvokingProxy.Wrap(new BenchmarkDockApi(), this);
            s_DockBenchmarkingAPI = new DockBenchmarkingApi(this);
            ClientConnected += OnClientConnected;
        }

        private void OnClientConnected(NamedPipeConnection i_Connection)
        {
            s_Logger.LogInfo("Client connected.");
        }

        public void Dispose()
        {
            // The connect handler is detached before Stop so it is not left attached to a stopped
            // server.
            ClientConnected -= OnClientConnected;
            s_Logger.LogInfo("Closing pipe connection to dock.");
            Stop();
        }

        protected override void ClientOnReceiveMessage(NamedPipeConnection i_Connection, object i_Message)
        {
            // Locking on the instance handles one incoming message at a time, so API methods
            // invoked from here never overlap.
            lock (this)
            {
                // The base handler sees every message, including the ones the checks below drop.
                base.ClientOnReceiveMessage(i_Connection, i_Message);
                if (i_Message == null)
                {
                    return;
                }

                if (i_Message is string)
                {
                    // console message.
                    return;
                }

                // Only a PipeMessageArgs with a method name is dispatched; any other object type
                // is ignored without a log entry.
                PipeMessageArgs rpcMessage = i_Message as PipeMessageArgs;
                if (rpcMessage == null)
                {
                    return;
                }

                if (String.IsNullOrEmpty(rpcMessage.MethodName))
                {
                    return;
                }

                try
                {
                    // A null Args list becomes a null array, which Invoke accepts for methods
                    // without parameters.
                    var args = rpcMessage.Args?.ToArray();
                    // Looks up a public method by its trimmed name, so a MethodName of "
                    // StartQueryingHardware " with Args [2000] calls StartQueryingHardware(2000).
                    // An unknown name makes GetMethod return null, so the Invoke call throws and
                    // lands in the catch below, as do wrong argument counts and exceptions thrown
                    // by the method itself.
                    s_DockBenchmarkingAPI.GetType().GetMethod(rpcMessage.MethodName.Trim())
                        .Invoke(s_DockBenchmarkingAPI, args);
                }
                catch (Exception)
                {
                    s_Logger.LogCritical("Received bad message: " + rpcMessage.MethodName);
                    return;
                }
            }
        }

        public BenchmarkDockApi BenchmarkToDockApi => s_BenchmarkDockApi;

        /// <summary>
        /// Receiving side of the pipe, where any public method can be named by a client message;
        /// every method except Die, Ping and Pong hands the request straight to
        /// BenchmarkingManager.
        /// </summary>
        private class DockBenchmarkingApi : IDockBenchmarkingAPI
        {
            private BenchmarkPipeServer m_BenchmarkPipeServer;

            public DockBenchmarkingApi(BenchmarkPipeServer i_BenchmarkPipeServer)
            {
                m_BenchmarkPipeServer = i_BenchmarkPipeServer;
            }

            public void StartQueryingHardware(int i_Interval)
            {
                BenchmarkingManager.StartQueryingHardware(i_Interval);
            }

            public void StartQueryingProcesses(int i_Interval)
            {
                BenchmarkingManager.StartQueryingProcesses(i_Interval);
            }

            public void StopQueryingHardware()
            {
                BenchmarkingManager.StopQueryingHardware();
            }

            public void StopQueryingProcesses()
            {
                BenchmarkingManager.StopQueryingProcesses();
            }

            public void Die()
            {
                s_Logger.LogInfo("Received a request to kill myself.");
                // Sets the program-wide stop flag first, then stops the pipe server that delivered
                // this call.
                Program.ShouldStop = true;
                m_BenchmarkPipeServer.Stop();
            }

            public void Ping()
            {
                // Answers a client ping by calling Pong on the outgoing API.
                m_BenchmarkPipeServer.BenchmarkToDockApi.Pong();
            }

            public void Pong()
            {
            }
        }

        /// <summary>
        /// Outgoing side, whose methods have empty bodies; the constructor passes an instance of
        /// it, together with the server, to InvokingProxy.Wrap.
        /// </summary>
        public class BenchmarkDockApi : MarshalByRefObject, IBenchmarkingDockAPI
        {
            public void OnSystemHardwareInfoReady(string i_Stats)
            {
            }

            public void OnProcessUsageInfoReady(string i_Stats)
            {
            }

            public void Ping()
            {
            }

            public void Pong()
            {
            }
        }
    }
}
