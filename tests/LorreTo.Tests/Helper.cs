using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using IxneVia.BL.Communication;
using IxneVia.BL.Interfaces;

// The helper processes share one pipe name, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LorreTo.Tests
{
	/// <summary>
	/// LorreTo.exe run as its own process with a log folder of its own, and the dock's end of its
	/// pipe.
	/// </summary>
	internal sealed class Helper : IDisposable
	{
		private readonly BlockingCollection<PipeMessageArgs> m_Messages = new BlockingCollection<PipeMessageArgs>();
		private readonly List<Process> m_Processes = new List<Process>();
		private NamedPipeConnection m_Connection;

		/// <summary>
		/// The one log folder of the tests that run LorreTo's classes in this process, since a
		/// class may keep the logger that it first got.
		/// </summary>
		public static readonly string InProcessLogFolder = NewFolder();

		public string Folder { get; } = NewFolder();

		public Process Process { get; private set; }

		public string Log => File.ReadAllText(Path.Combine(Folder, "LorreTo.log"));

		public static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lorreto-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		/// <summary>
		/// A made-up device tree for STUB_SYSROOT, from pairs of a path under it and the file's text.
		/// </summary>
		public static string MakeTree(params string[] i_PathsAndTexts)
		{
			string root = NewFolder();
			for (int i = 0; i < i_PathsAndTexts.Length; i += 2)
			{
				string path = Path.Combine(root, i_PathsAndTexts[i]);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, i_PathsAndTexts[i + 1]);
			}

			return root;
		}

		/// <summary>
		/// Starts a process that ends, if it has not, with this object.
		/// </summary>
		public Process Run(string i_File, string i_Args, string i_SysRoot = "")
		{
			bool onMono = Type.GetType("Mono.Runtime") != null && i_File.EndsWith(".exe");
			ProcessStartInfo startInfo = new ProcessStartInfo(onMono ? "mono" : i_File, (onMono ? "\"" + i_File + "\" " : "") + i_Args)
			{
				UseShellExecute = false
			};
			startInfo.EnvironmentVariables["STUB_SYSROOT"] = i_SysRoot;
			m_Processes.Add(Process.Start(startInfo));
			return m_Processes[m_Processes.Count - 1];
		}

		public void Start(string i_Args = "", string i_SysRoot = "")
		{
			Process = Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorreTo.exe"), string.Format("-l \"{0}\" {1}", Folder, i_Args), i_SysRoot);
		}

		/// <summary>
		/// Connects as the dock does, and queues every call that the helper sends.
		/// </summary>
		public void Connect()
		{
			NamedPipeClientStream pipe = new NamedPipeClientStream(".", Consts.k_BenchmarkPipeName, PipeDirection.InOut);
			pipe.Connect(30000);
			m_Connection = new NamedPipeConnection(pipe);
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						m_Messages.Add((PipeMessageArgs)m_Connection.Receive());
					}
				}
				catch
				{
					m_Messages.CompleteAdding();
				}
			}) { IsBackground = true }.Start();
		}

		public void Send(string i_MethodName, params object[] i_Args)
		{
			m_Connection.Send(new PipeMessageArgs { MethodName = i_MethodName, Args = i_Args });
		}

		/// <summary>
		/// The next call of that name from the helper, or null when none comes in time.
		/// </summary>
		public PipeMessageArgs WaitFor(string i_MethodName, int i_Milliseconds = 30000)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (m_Messages.TryTake(out PipeMessageArgs message, Math.Max(0, i_Milliseconds - (int)stopwatch.ElapsedMilliseconds)))
			{
				if (message.MethodName == i_MethodName)
				{
					return message;
				}
			}

			return null;
		}

		/// <summary>
		/// Polls the condition for up to 30 s; a file not yet written counts as false.
		/// </summary>
		public static bool WaitUntil(Func<bool> i_Condition)
		{
			for (int i = 0; i < 300; i++)
			{
				try
				{
					if (i_Condition())
					{
						return true;
					}
				}
				catch (IOException)
				{
				}

				Thread.Sleep(100);
			}

			return false;
		}

		public void Dispose()
		{
			foreach (Process process in m_Processes)
			{
				if (!process.HasExited)
				{
					process.Kill();
				}
			}
		}
	}
}
