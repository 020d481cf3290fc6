using System;

namespace IxneVia.BL.Communication
{
	/// <summary>
	/// One remote call over the pipe: the method's name and its arguments.
	/// </summary>
	[Serializable]
	public class PipeMessageArgs
	{
		public string MethodName { get; set; }

		public object[] Args { get; set; }
	}
}
