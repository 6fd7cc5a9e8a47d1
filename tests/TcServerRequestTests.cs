/*
 * Tests TcServerRequest with string and streamed bodies, replies spanning several chunks, and
 * compressed replies. They cover credential challenges answered by a provider or at the console,
 * reuse of the session id, and shutdown. They also check how binding errors and codes become
 * TSPException types. Helpers build requests with a fixed URL, and redirect the console so that
 * prompts can be answered and captured.
 */
using System;
using System.IO;
using System.Text;
using Teamcenter.Net.TcServerProxy.Client;
using Xunit;

// The stand-in binding keeps one exchange at a time, and the console is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class TcServerRequestTests
	{
		private const string URL = "http://localhost:8080/tc";

		private class RecordingProvider : CredentialProvider
		{
			public AuthScope Scope;
			/// <summary>
			/// A test sets this to an empty string to check the TSPRuntimeException that results.
			/// </summary>
			public string User = "me";

			public Credential GetCredential(AuthScope scope)
			{
				// Stores the challenge so a test can check its host, port and realm, or find it
				// null when no challenge came.
				this.Scope = scope;
				return new Credential(this.User, "secret", "");
			}
		}

		private static TcServerRequest Request(TSPSession session, string body)
		{
			TcServerRequest request = new TcServerRequest(session);
			request.SetHeader(TcServerRequestWrapper.HEADER_SERVER_URL, URL);
			request.SetBody(body);
			return request;
		}

		private static TcServerRequest StreamedRequest(TSPSession session, string body, CredentialProvider provider)
		{
			// The request is built with a null string body, which is then replaced by a stream of
			// the UTF-8 bytes.
			TcServerRequest request = Request(session, null);
			request.SetBody(new MemoryStream(Encoding.UTF8.GetBytes(body)));
			request.SetCredentialProvider(provider);
			return request;
		}

		// Letters that compress poorly, so a compressed reply can still be larger than one chunk.
		private static string Text(int length)
		{
			// Seeding with the length makes each length give the same text on every run.
			Random random = new Random(length);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < length; i++)
			{
				sb.Append((char)('a' + random.Next(26)));
			}
			return sb.ToString();
		}

		// Runs the action with the console reading the input, and returns what it wrote.
		private static string AtConsole(string input, Action action)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetIn(new StringReader(input));
			Console.SetOut(output);
			try
			{
				action();
			}
			finally
			{
				// Output is restored even if the action throws, so a failed assertion doesn't
				// leave the console captured.
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void StringBodyReturnsBodyAndResponseHeaders()
		{
			TcServerRequest request = Request(new TSPSession(), "<doc>hello</doc>");

			Assert.Equal("<doc>hello</doc>", request.Execute());
			Assert.Equal("200", request.GetResponseCode());
			Assert.Equal("OK", request.GetResponseText());
			Assert.Equal("text/xml", request.GetContentType());
		}

		[Fact]
		public void StreamedBodyLargerThanOneChunkArrivesWhole()
		{
			string body = Text(10000);

			Assert.Equal(body, StreamedRequest(new TSPSession(), body, new RecordingProvider()).Execute());
		}

		[Fact]
		public void CredentialChallengeIsAnsweredByProviderAndAtConsole()
		{
			RecordingProvider provider = new RecordingProvider();
			Assert.Equal("first", StreamedRequest(new TSPSession(), "first", provider).Execute());
			Assert.Equal("localhost", provider.Scope.Host);
			Assert.Equal("8080", provider.Scope.Port);
			Assert.Equal("stand-in", provider.Scope.Realm);

			// With a null provider the challenge is answered at the console. The input gives user
			// "me", password "secret" and an empty domain, and the captured prompt must name the
			// host and port.
			string prompts = AtConsole("me\nsecret\n\n", () => Assert.Equal("second", StreamedRequest(new TSPSession(), "second", null).Execute()));
			Assert.Contains("localhost:8080", prompts);
		}

		[Fact]
		public void SessionIdFromReplyIsSentWithNextRequest()
		{
			TSPSession session = new TSPSession();
			Request(session, "first").Execute();
			string sessionId = session.GetSessionId();
			RecordingProvider provider = new RecordingProvider();

			Assert.Equal("second", StreamedRequest(session, "second", provider).Execute());
			// The id is read before the second request and compared after it, which shows the id
			// was kept. A null Scope shows that no challenge was raised once an id existed.
			Assert.NotNull(sessionId);
			Assert.Null(provider.Scope);
			Assert.Equal(sessionId, session.GetSessionId());
		}

		[Fact]
		public void CompressedReplyLargerThanOneChunkIsInflated()
		{
			string body = Text(60000);

			Assert.Equal(body, Request(new TSPSession(), body).Execute());
		}

		[Fact]
		public void ShutdownServerEndsTheSession()
		{
			TSPSession session = new TSPSession();
			Request(session, "first").Execute();
			TcServerRequest shutdown = new TcServerRequest(session);
			shutdown.SetHeader(TcServerRequestWrapper.HEADER_SERVER_URL, URL);
			shutdown.ShutdownServer();

			// Once the server is shut down, the session's next request fails with a connection
			// error.
			Assert.Throws<TSPConnectionException>(() => Request(session, "second").Execute());
		}

		[Fact]
		public void BindingErrorReachesCallerWithItsMessage()
		{
			TcServerRequest request = new TcServerRequest(new TSPSession());
			request.SetHeader(TcServerRequestWrapper.HEADER_SERVER_URL, "ftp://localhost");
			request.SetBody("body");
			// A URL with an unsupported scheme gives a TSPConnectionException whose message
			// contains the URL.
			Assert.Contains("ftp://localhost", Assert.Throws<TSPConnectionException>(() => request.Execute()).Message);

			RecordingProvider provider = new RecordingProvider();
			provider.User = "";
			Assert.Contains("user name is empty", Assert.Throws<TSPRuntimeException>(() => StreamedRequest(new TSPSession(), "body", provider).Execute()).Message);
		}

		[Fact]
		public void ExecuteRefusesRequestsItCannotSend()
		{
			TcServerRequest noUrl = new TcServerRequest(new TSPSession());
			noUrl.SetBody("body");
			Assert.Throws<TSPProtocolException>(() => noUrl.Execute());

			// A request that failed in a session can be given its body and executed again.
			TSPSession session = new TSPSession();
			Request(session, "first").Execute();
			TcServerRequest noBody = Request(session, null);
			Assert.Throws<TSPProtocolException>(() => noBody.Execute());
			noBody.SetBody("second");
			Assert.Equal("second", noBody.Execute());

			TcServerRequest done = Request(new TSPSession(), "body");
			done.Execute();
			// Running an executed request a second time throws InvalidOperationException rather
			// than a TSP type.
			Assert.Throws<InvalidOperationException>(() => done.Execute());
		}

		[Theory]
		[InlineData(TcServerRequest.TCSERVERPROXYERR_TCSERVERBINDING_NO_TSP, typeof(TSPConnectionException))]
		[InlineData(TcServerRequest.TSP_CONNECTIONEXCEPTION_CODE, typeof(TSPConnectionException))]
		[InlineData(TcServerRequest.TSP_PROTOCOLEXCEPTION_CODE, typeof(TSPProtocolException))]
		[InlineData(TcServerRequest.TSP_RUNTIMEEXCEPTION_CODE, typeof(TSPRuntimeException))]
		[InlineData(TcServerRequest.TCSERVERPROXYERR_TCSERVERBINDING_BAD_ARG, typeof(TSPUnrecognisedException))]
		public void BindingCodesMapToExceptionTypes(int code, Type expected)
		{
			// Each code must give its mapped type and a message ending in the code's number. For
			// example, NO_TSP counts as a connection error, and BAD_ARG gives
			// TSPUnrecognisedException.
			Exception e = Assert.Throws(expected, () => TcServerRequest.ThrowTcServerNetBindingException(code));
			Assert.EndsWith(code.ToString(), e.Message);
		}

		[Fact]
		public void EmptyUserNameAtConsoleGivesRuntimeException()
		{
			// A blank first line is an empty user name, and the request must report it as a
			// TSPRuntimeException.
			AtConsole("\n", () => Assert.Throws<TSPRuntimeException>(() => StreamedRequest(new TSPSession(), "body", null).Execute()));
		}
	}
}
