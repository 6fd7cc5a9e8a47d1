namespace Teamcenter.Net.TcServerProxy.Client
{
	// Holds the session id that the server proxy gave, for the requests of one session.
	public class TSPSession
	{
		private string sessionId;

		public string GetSessionId()
		{
			return this.sessionId;
		}

		public void SetSessionId(string sessionId)
		{
			this.sessionId = sessionId;
		}
	}
}
