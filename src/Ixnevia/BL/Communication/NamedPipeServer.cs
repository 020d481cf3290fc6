using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace IxneVia.BL.Communication
{
	/// <summary>
	/// Serves a named pipe in the background, one client after another, and reads each client's
	/// messages on a thread of its own.
	/// </summary>
	public class NamedPipeServer
	{
		private readonly string m_PipeName;
		private readonly List<NamedPipeConnection> m_Connections = new List<NamedPipeConnection>();
		private NamedPipeServerStream m_Listener;
		private Thread m_ListenThread;
		private volatile bool m_Stopped;

		/// <summary>
		/// Raised once the connection is registered, so a message sent from the handler reaches it.
		/// </summary>
		public event Action<NamedPipeConnection> ClientConnected;

		public NamedPipeServer(string i_PipeName)
		{
			m_PipeName = i_PipeName;
		}

		public void Start()
		{
			m_Stopped = false;
			m_ListenThread = new Thread(Listen) { IsBackground = true };
			m_ListenThread.Start();
		}

		/// <summary>
		/// Closes the listener and every connection, and waits for the listener to end, so that no
		/// closed wait for a client still completes while the process exits (under Mono, exiting then
		/// can hang). It does not wait for the readers, so a message handler may call it.
		/// </summary>
		public void Stop()
		{
			m_Stopped = true;
			lock (m_Connections)
			{
				m_Listener?.Dispose();
				m_Connections.ForEach(i_Connection => i_Connection.Close());
				m_Connections.Clear();
			}

			if (m_ListenThread != null && m_ListenThread != Thread.CurrentThread)
			{
				m_ListenThread.Join();
			}
		}

		/// <summary>
		/// Sends the message to every connected client; a client that fails is dropped.
		/// </summary>
		public void Send(object i_Message)
		{
			lock (m_Connections)
			{
				foreach (NamedPipeConnection connection in m_Connections.ToArray())
				{
					try
					{
						connection.Send(i_Message);
					}
					catch
					{
						Drop(connection);
					}
				}
			}
		}

		protected virtual void ClientOnReceiveMessage(NamedPipeConnection i_Connection, object i_Message)
		{
		}

		private void Listen()
		{
			while (!m_Stopped)
			{
				NamedPipeServerStream stream;
				lock (m_Connections)
				{
					if (m_Stopped)
					{
						return;
					}

					stream = m_Listener = new NamedPipeServerStream(m_PipeName, PipeDirection.InOut,
						NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
				}

				try
				{
					stream.WaitForConnection();
				}
				catch
				{
					stream.Dispose();
					continue;
				}

				NamedPipeConnection connection = new NamedPipeConnection(stream);
				lock (m_Connections)
				{
					m_Connections.Add(connection);
				}

				ClientConnected?.Invoke(connection);
				new Thread(() => Read(connection)) { IsBackground = true }.Start();
			}
		}

		private void Read(NamedPipeConnection i_Connection)
		{
			try
			{
				while (!m_Stopped)
				{
					ClientOnReceiveMessage(i_Connection, i_Connection.Receive());
				}
			}
			catch
			{
				lock (m_Connections)
				{
					Drop(i_Connection);
				}
			}
		}

		private void Drop(NamedPipeConnection i_Connection)
		{
			m_Connections.Remove(i_Connection);
			i_Connection.Close();
		}
	}
}
