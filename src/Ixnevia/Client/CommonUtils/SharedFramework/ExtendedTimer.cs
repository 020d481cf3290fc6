using System;
using System.Threading;

namespace IxneVia.Client.CommonUtils.SharedFramework
{
	/// <summary>
	/// A pool timer that raises OnTimer at once on StartNow, then every IntervalMilli. When
	/// AllowReentrant is false, a tick that comes while the handler still runs is skipped.
	/// </summary>
	public class ExtendedTimer
	{
		private readonly Timer m_Timer;
		private int m_Running;

		public event EventHandler OnTimer;

		public int IntervalMilli { get; set; }

		public bool AllowReentrant { get; set; }

		public ExtendedTimer()
		{
			m_Timer = new Timer(Tick);
		}

		public void StartNow()
		{
			m_Timer.Change(0, IntervalMilli);
		}

		public void Stop()
		{
			m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		private void Tick(object i_State)
		{
			if (!AllowReentrant && Interlocked.Exchange(ref m_Running, 1) == 1)
			{
				return;
			}

			try
			{
				OnTimer?.Invoke(this, EventArgs.Empty);
			}
			finally
			{
				if (!AllowReentrant)
				{
					m_Running = 0;
				}
			}
		}
	}
}
