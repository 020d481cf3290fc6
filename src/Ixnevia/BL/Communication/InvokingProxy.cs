using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace IxneVia.BL.Communication
{
	/// <summary>
	/// A proxy whose every method call is sent to the server's clients as a PipeMessageArgs,
	/// instead of running the wrapped object's own body.
	/// </summary>
	public class InvokingProxy : RealProxy
	{
		private readonly NamedPipeServer m_Server;

		private InvokingProxy(Type i_Type, NamedPipeServer i_Server) : base(i_Type)
		{
			m_Server = i_Server;
		}

		public static T Wrap<T>(T i_Target, NamedPipeServer i_Server) where T : MarshalByRefObject
		{
			return (T)new InvokingProxy(typeof(T), i_Server).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage i_Message)
		{
			IMethodCallMessage call = (IMethodCallMessage)i_Message;
			m_Server.Send(new PipeMessageArgs { MethodName = call.MethodName, Args = call.Args });
			return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
		}
	}
}
