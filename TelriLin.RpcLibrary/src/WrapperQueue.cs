using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.Logging;

namespace TelriLin.RpcLibrary
{
	/// <summary>
	/// Handed to RpcServer by the agent service. It holds nothing: RpcServer keeps its loaded modules
	/// itself.
	/// </summary>
	public class WrapperQueue
	{
		public WrapperQueue(IMspLog logger, IFileIoUtility fileIoUtility)
		{
		}
	}
}
