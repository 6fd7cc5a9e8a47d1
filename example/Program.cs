/*
 * Sends the contents of each file named after the server URL as the streamed body of one request.
 * All requests share one session, and each reply is printed with its status, content type and
 * session id. The server behind that session is then shut down.
 */
using System;
using System.IO;
using Teamcenter.Net.TcServerProxy.Client;

namespace Example
{
	// Sends each file as the streamed body of one request of a single session, then shuts the
	// session's server down.
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- <server-url> <file>...");
				// Exit codes: 2 for too few arguments, 1 for a TSPException, 0 for success.
				return 2;
			}

			TSPSession session = new TSPSession();
			try
			{
				for (int i = 1; i < args.Length; i++)
				{
					TcServerRequest request = new TcServerRequest(session);
					request.SetHeader(TcServerRequestWrapper.HEADER_SERVER_URL, args[0]);
					using (Stream body = File.OpenRead(args[i]))
					{
						request.SetBody(body);
						string reply = request.Execute();
						Console.WriteLine(request.GetResponseCode() + " " + request.GetResponseText() + " " + request.GetContentType() + " session " + session.GetSessionId());
						Console.WriteLine(reply);
					}
				}

				TcServerRequest shutdown = new TcServerRequest(session);
				shutdown.SetHeader(TcServerRequestWrapper.HEADER_SERVER_URL, args[0]);
				shutdown.ShutdownServer();
			}
			catch (TSPException e)
			{
				// Only TSPException is caught here. An IOException from File.OpenRead, such as a
				// missing file, escapes Main.
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			return 0;
		}
	}
}
