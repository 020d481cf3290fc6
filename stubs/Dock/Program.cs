// Stand-in for the dock (Ixnevia.exe), the desktop client that hosts LorreTo: it starts the helper,
// talks to it over the benchmark pipe, and prints every message that it sends and receives.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using IxneVia.BL.Communication;
using IxneVia.BL.Interfaces;

namespace IxneVia.Dock
{
	public static class Program
	{
		private static NamedPipeConnection s_Connection;

		/// <summary>
		/// Ixnevia.exe &lt;path of LorreTo.exe&gt; &lt;log folder&gt; [hw-perf] &lt;call or seconds&gt;...
		/// A call is Name or Name=argument; a bare number waits that many seconds.
		/// </summary>
		public static int Main(string[] i_Args)
		{
			if (i_Args.Length < 2)
			{
				Console.Error.WriteLine("usage: Ixnevia.exe <path of LorreTo.exe> <log folder> [hw-perf] <call or seconds>...");
				return 2;
			}

			bool isPerformanceMode = i_Args.Length > 2 && i_Args[2] == "hw-perf";
			string helperArgs = string.Format("-p {0} -l \"{1}\"{2}", Process.GetCurrentProcess().Id, i_Args[1], isPerformanceMode ? " -t hw-perf" : "");
			bool isMono = Type.GetType("Mono.Runtime") != null;
			Process.Start(new ProcessStartInfo(isMono ? "mono" : i_Args[0], (isMono ? "\"" + i_Args[0] + "\" " : "") + helperArgs) { UseShellExecute = false });
			if (!isPerformanceMode)
			{
				NamedPipeClientStream pipe = new NamedPipeClientStream(".", Consts.k_BenchmarkPipeName, PipeDirection.InOut);
				pipe.Connect(30000);
				s_Connection = new NamedPipeConnection(pipe);
				new Thread(Read) { IsBackground = true }.Start();
			}

			foreach (string item in i_Args.Skip(isPerformanceMode ? 3 : 2))
			{
				if (double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
				{
					Thread.Sleep(TimeSpan.FromSeconds(seconds));
				}
				else if (s_Connection == null)
				{
					Console.Error.WriteLine("No pipe in hw-perf mode: " + item);
				}
				else
				{
					string[] call = item.Split(new[] { '=' }, 2);
					Send(call[0], call.Length == 1 ? null : new[] { int.TryParse(call[1], out int number) ? (object)number : call[1] });
				}
			}

			return 0;
		}

		/// <summary>
		/// Prints each message from the helper, and answers its Ping with Pong.
		/// </summary>
		private static void Read()
		{
			try
			{
				while (true)
				{
					if (s_Connection.Receive() is PipeMessageArgs message)
					{
						Print("<-", message);
						if (message.MethodName == "Ping")
						{
							Send("Pong", null);
						}
					}
				}
			}
			catch (Exception)
			{
				Console.WriteLine("The helper closed the pipe.");
			}
		}

		private static void Send(string i_MethodName, object[] i_Args)
		{
			PipeMessageArgs message = new PipeMessageArgs { MethodName = i_MethodName, Args = i_Args };
			Print("->", message);
			s_Connection.Send(message);
		}

		private static void Print(string i_Direction, PipeMessageArgs i_Message)
		{
			Console.WriteLine(i_Direction + " " + i_Message.MethodName + (i_Message.Args == null ? "" : " " + string.Join(" ", i_Message.Args)));
		}
	}
}
