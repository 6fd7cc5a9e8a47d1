using System;

namespace Teamcenter.Net.TcServerProxy.Client
{
	// Reads the next instruction code or reply chunk from the server binding into a buffer.
	internal class ResponseStream
	{
		public unsafe int Read(byte[] buf)
		{
			fixed (byte* pData = buf)
			{
				return TcServerRequest.TcServerProxy_Receive((IntPtr)pData);
			}
		}
	}
}
