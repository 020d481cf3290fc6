using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;

namespace IxneVia.BL.Communication
{
	/// <summary>
	/// One end of a connected pipe. Each message is an object written with BinaryFormatter.
	/// </summary>
	public class NamedPipeConnection
	{
		private readonly PipeStream m_Stream;

		public NamedPipeConnection(PipeStream i_Stream)
		{
			m_Stream = i_Stream;
		}

		public void Send(object i_Message)
		{
			lock (m_Stream)
			{
				new BinaryFormatter().Serialize(m_Stream, i_Message);
				m_Stream.Flush();
			}
		}

		/// <summary>
		/// Blocks until the next message comes; throws once the pipe is closed.
		/// </summary>
		public object Receive()
		{
			return new BinaryFormatter().Deserialize(m_Stream);
		}

		public void Close()
		{
			m_Stream.Dispose();
		}
	}
}
