/*
 * Sends one request through a native binding library to a server proxy and returns the text of its
 * reply. Execute initializes the binding once per process through a static flag, checks that a
 * target header is set and copies the stored session id in. It then either sends the headers and a
 * string body as one message, or sends the headers alone and answers proxy instructions
 * (credential challenge, body) until the proxy says to process the response. The reply is gathered
 * into a growing buffer and its newline-ended "name=value" header lines are parsed. The session id
 * goes back into the shared session, and the rest is decoded as UTF-8, gunzipped first when
 * flagged. Native error codes below zero become typed exceptions through
 * ThrowTcServerNetBindingException.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using System.IO;
using Teamcenter.Net.TcServerProxy.Client.res.Msg;
using System.IO.Compression;
using System.Globalization;

namespace Teamcenter.Net.TcServerProxy.Client
{
	public class TcServerRequest
	{
		/// <summary>
		/// Both codes mean no proxy could be reached, and both map to TSPConnectionException.
		/// </summary>
		public const int TCSERVERPROXYERR_TCSERVERBINDING_NO_TSP = -5005;
		public const int TCSERVERPROXYERR_TCSERVERBINDING_NO_TSP2 = -3001;
		/// <summary>
		/// Raised locally when the header block or the message to send is null.
		/// </summary>
		public const int TCSERVERPROXYERR_TCSERVERBINDING_BAD_ARG = -5006;

		/// <summary>
		/// The switch in ThrowTcServerNetBindingException has no case for -1000, so it falls to the
		/// default TSPUnrecognisedException like any unlisted code.
		/// </summary>
		public const int TSP_UNRECOGNIZEDEXCEPTION_CODE = -1000;
		public const int TSP_CONNECTIONEXCEPTION_CODE = -1001;
		public const int TSP_PROTOCOLEXCEPTION_CODE = -1002;
		public const int TSP_RUNTIMEEXCEPTION_CODE = -1003;

		/// <summary>
		/// Chunk size for streamed bodies; the read buffer is one byte larger so a zero can follow
		/// the data.
		/// </summary>
		private const int BUFFER_SIZE = 4098;
		/// <summary>
		/// Starting size of the response buffers; Execute grows its buffers by doubling from here.
		/// </summary>
		private static int RESPONSE_BUF_MAX_SIZE = 16384;
		/// <summary>
		/// Instruction codes read while waiting on the proxy: Execute's loop answers 17 with
		/// credentials and 16 with the body, and stops on 18.
		/// </summary>
		private static int TSP_SEND_BODY = 16;
		private static int TSP_SEND_CREDENTIAL = 17;
		private static int TSP_PROCESS_RESPONSE = 18;

		/// <summary>
		/// Static and so shared by every instance; Term clears it, so the next Execute calls Init
		/// again.
		/// </summary>
		private static bool isInitialized = false;
		/// <summary>
		/// Set only after a reply is fully read and parsed, so an Execute that threw can be called
		/// again on the same instance.
		/// </summary>
		private bool executionCompleted;
		private Hashtable requestHeaders = new Hashtable();
		private Hashtable responseHeaders = new Hashtable();
		private string LINE_SEPARATOR = Environment.NewLine;

		/// <summary>
		/// Every read from respStream lands here and Execute copies it out at once, so its contents
		/// are valid only until the next read.
		/// </summary>
		private byte[] responseBuf;
		private ResponseStream respStream;
		private Stream requestStream;
		private string requestBody;
		private CredentialProvider proxyCredentialProvider;
		/// <summary>
		/// Read before each request is sent and overwritten with the reply's session id.
		/// </summary>
		private TSPSession tspSession;

		//
		// Native Functions
		//
		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_Init(IntPtr memoryAllocator, IntPtr memoryDeallocator);


		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_Term();

		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_Send(byte[] pData);


		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_SendNoAck(byte[] pData);

		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_SendEOF();

		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_Receive(IntPtr pData);

		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_GetLastError(out IntPtr localizedMessage);

		[System.Runtime.InteropServices.DllImport("TcServerBindingv11064.Dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int TcServerProxy_Complete();

		public TcServerRequest(TSPSession session)
		{
			this.responseBuf = new byte[TcServerRequest.RESPONSE_BUF_MAX_SIZE];
			this.respStream = new ResponseStream();

			this.tspSession = session;
		}

		/// <summary>
		/// Passes zero pointers for both memory hooks; on a nonzero code it throws before the flag
		/// is set, so a later Execute tries Init again.
		/// </summary>
		public static void Init()
		{
			int errorCode = 0;

			errorCode = TcServerRequest.TcServerProxy_Init(IntPtr.Zero, IntPtr.Zero);
			if (errorCode != 0)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			TcServerRequest.isInitialized = true;
		}

		/// <summary>
		/// An instance method, but it ends the binding and clears the static flag for all
		/// instances.
		/// </summary>
		public void Term()
		{
			int errorCode = TcServerRequest.TcServerProxy_Term();
			if (errorCode != 0)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}
			TcServerRequest.isInitialized = false;
		}
		/// <summary>
		/// Returns the localized "not retrieved" text when the native call fails without a message,
		/// null when it succeeds without one, and otherwise the ANSI string read from native
		/// memory.
		/// </summary>
		public static string GetLastError()
		{
			int errorCode = -1;
			IntPtr nativeMessage = default(IntPtr);
			string msg = "";

			errorCode = TcServerRequest.TcServerProxy_GetLastError(out nativeMessage);
			if (nativeMessage == IntPtr.Zero && errorCode != 0)
			{
				msg = Msg.tspexception_notretrieved;
			}
			else if (nativeMessage == IntPtr.Zero)
			{
				msg = null;
			}
			else
			{
				msg = Marshal.PtrToStringAnsi(nativeMessage);
			}

			return msg;
		}

		public static void GenerateLocalTSPException(int errorCode, string errorMsg)
		{
			throw new TSPRuntimeException(errorCode, errorMsg);
		}

		/// <summary>
		/// Never returns normally, and callers rely on that. Example: -1002 with no native message
		/// throws TSPProtocolException whose text is the "no message" text followed by -1002.
		/// </summary>
		public static void ThrowTcServerNetBindingException(int majorCode)
		{
			string msg = null;

			msg = TcServerRequest.GetLastError();
			if (msg == null || msg.Length == 0)
			{
				msg = Msg.tspexception_nomessage + majorCode;
			}

			switch (majorCode)
			{
				case TCSERVERPROXYERR_TCSERVERBINDING_NO_TSP:
				case TCSERVERPROXYERR_TCSERVERBINDING_NO_TSP2:
					throw new TSPConnectionException(msg);
				case TSP_CONNECTIONEXCEPTION_CODE:
					throw new TSPConnectionException(msg);
				case TSP_PROTOCOLEXCEPTION_CODE:
					throw new TSPProtocolException(msg);
				case TSP_RUNTIMEEXCEPTION_CODE:
					throw new TSPRuntimeException(msg);
				default:
					throw new TSPUnrecognisedException(msg);
			}
		}

		public void SetHeader(string header, string value)
		{
			// Hashtable.Add throws on a duplicate key, so the same header can be set only once per
			// request.
			this.requestHeaders.Add(header, value);
		}

		/// <summary>
		/// Each pair becomes key=value plus Environment.NewLine, with null values written as empty,
		/// in Hashtable enumeration order. A final newline and a NUL follow, so {a:"1"} on Windows
		/// gives "a=1\r\n\r\n\0".
		/// </summary>
		private string FormatHeaders()
		{
			string body = null;
			try
			{
				StringBuilder sb = new StringBuilder();
				foreach (string key in this.requestHeaders.Keys)
				{
					string value = (string)this.requestHeaders[key];
					if (value == null)
					{
						value = "";
					}
					sb.Append(key);
					sb.Append("=");
					sb.Append(value);
					sb.Append(LINE_SEPARATOR);
				}
				sb.Append(LINE_SEPARATOR);
				sb.Append('\0');

				body = sb.ToString();
			}
			catch (ArgumentOutOfRangeException e)
			{
				TcServerRequest.GenerateLocalTSPException(1, Msg.tspexception_format_headers + e.Message);
			}

			return body;
		}

		/// <summary>
		/// When both bodies are set, Execute uses the string body and ignores the stream.
		/// </summary>
		public void SetBody(Stream reqStream)
		{
			this.requestStream = reqStream;
		}

		public void SetBody(string reqBody)
		{
			this.requestBody = reqBody;
		}

		/// <summary>
		/// Sends the stream in chunks of up to 4098 bytes, sends EOF and returns the next
		/// instruction code. Example: a 10000-byte stream goes out as 4098, 4098 and 1804 bytes,
		/// and the following read of 0 ends the loop. A send that returns 0 also stops further
		/// chunks.
		/// </summary>
		private int SendBody()
		{
			int errorCode = 0;
			int bytesRead = 0;

			do
			{
				byte[] readBuffer = new byte[BUFFER_SIZE + 1];
				try
				{
					bytesRead = this.requestStream.Read(readBuffer, 0, BUFFER_SIZE);
				}
				catch (Exception)
				{
					throw new TSPProtocolException(-1, Msg.tspexception_stream);
				}

				// Does this chunk have any content?
				if (bytesRead > 0)
				{
					// The buffer is BUFFER_SIZE + 1 long, so this index stays in range even for a
					// full 4098-byte read.
					readBuffer[bytesRead] = 0;
					errorCode = TcServerRequest.TcServerProxy_SendNoAck(readBuffer);
				}
			} while (bytesRead != 0 && errorCode > 0);

			// Zero or a positive code is not an error here, and the method goes on to send EOF.
			if (errorCode <= -1)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			// Send EOF
			errorCode = TcServerRequest.TcServerProxy_SendEOF();
			if (errorCode <= -1)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			// Wait for TSP answer
			errorCode = this.WaitForTspInstruction();

			return errorCode;
		}

		public string Execute()
		{
			// Set before any message text is read from Msg below, so exception texts follow the
			// request's locale header.
			Msg.Culture = GetLocale();

			if (!isInitialized)
			{
				Init();
			}

			// A second Execute after a successful one is rejected.
			if (this.executionCompleted)
			{
				throw new System.InvalidOperationException(Msg.tspexception_illegal_state);
			}

			byte[] responseBytes = new byte[TcServerRequest.RESPONSE_BUF_MAX_SIZE];
			int responseBufPos = 0;
			string responseContent = "";

			try
			{
				int errorCode = -1;

				// Validate that an environment or server URL is given
				if (this.requestHeaders[TcServerRequestWrapper.HEADER_ENV_NAME] == null && this.requestHeaders[TcServerRequestWrapper.HEADER_SERVER_URL] == null 
					&& this.requestHeaders[TcServerRequestWrapper.HEADER_BASE_SERVER_URL] == null 
					&& this.requestHeaders[TcServerRequestWrapper.HEADER_FULL_SERVER_URL] == null
					&& this.requestHeaders[TcServerRequestWrapper.HEADER_GEN_PKCS7_SIGS] == null)
				{
					// Any one of the five target headers is enough; the Hashtable indexer yields
					// null for absent keys, so a header set to null also counts as missing.
					throw new TSPProtocolException(Msg.tspexception_no_env_and_url);
				}

				// Check for and set any current TSP session
				string sessionId = this.tspSession.GetSessionId();
				// The stored session is sent back so the server keeps the same session; the
				// reply's session header replaces it below, even when the reply gives none.
				// Set in place, so that a request that failed can be executed again.
				if (sessionId != null)
				{
					this.requestHeaders[TcServerRequestWrapper.HEADER_SESSIONID] = sessionId;
				}

				// Start client request
				if (this.requestBody != null)
				{
					// Format and concatenate headers
					string headers = this.FormatHeaders();
					// The header block ends with a blank line and a NUL, and the string body
					// follows right after that NUL.
					string fullmsg = headers + this.requestBody;

					// Returns the EOF result, which is not negative after the checks inside, so
					// this branch goes straight to reading the reply.
					errorCode = this.SendCompleteRequest(fullmsg);
				}
				else if (this.requestStream != null)
				{
					// Send request headers
					this.SubmitRequestHeader();

					// Wait for TSP instruction
					errorCode = this.WaitForTspInstruction();

					// Process the instruction
					while (errorCode != TSP_PROCESS_RESPONSE && errorCode >= 0)
					{
						// Process TSP instructions
						if (errorCode == TSP_SEND_CREDENTIAL)
						{
							// Process TSP request for authentication
							errorCode = this.ProcessCredentialRequest();
						}
						// Checked in the same pass as the credential case, so a credential
						// exchange that returns 16 sends the body at once.
						if (errorCode == TSP_SEND_BODY)
						{
							// Send request body
							errorCode = this.SendBody();
						}
					}
				}
				else
				{
					throw new TSPProtocolException(Msg.tspexception_stream);
				}

				// Catches a negative code left by either branch, such as one ending the
				// instruction loop.
				if (errorCode <= -1)
				{
					TcServerRequest.ThrowTcServerNetBindingException(errorCode);
				}

				// ReadTspResponse returns a byte count, -1 at the end of the reply, or an error
				// code below -1.
				bool endOfDoc = false;
				int bytesRead = 0;

				do
				{
					bytesRead = this.ReadTspResponse();

					if (bytesRead == -1)
					{
						endOfDoc = true;
					}
					else if (bytesRead < -1)
					{
						TcServerRequest.ThrowTcServerNetBindingException(bytesRead);
					}
					else
					{
						// Extend buffer if needed
						int bufferSize = responseBytes.Length;
						// Doubles until the new chunk fits; with 16384 bytes, 16000 used and a
						// 1000-byte chunk, the buffer becomes 32768 and only the used 16000 bytes
						// are copied over.
						while (responseBufPos + bytesRead > bufferSize)
						{
							bufferSize += bufferSize;
						}
						if (bufferSize > responseBytes.Length)
						{
							byte[] newBuf = new byte[bufferSize];
							Array.Copy(responseBytes, 0, newBuf, 0, responseBufPos);
							responseBytes = newBuf;
						}
						try
						{
							// Array.Copy throws ArgumentException if the reported count exceeds
							// the length of responseBuf; that is reported as a protocol error.
							Array.Copy(responseBuf, 0, responseBytes, responseBufPos, bytesRead);
						}
						catch (ArgumentException e)
						{
							throw new TSPProtocolException(Msg.tspexception_response + e.Message);
						}
						responseBufPos += bytesRead;
					}

				} while (!endOfDoc);

				// Loop through to parse headers
				int respMsgBegin = 0;
				// Scans for byte 10 (LF). Each line before the first empty one is a header, then
				// every LF in a row is skipped. Example: "code=200\nx=1\n\nBODY" yields two
				// headers and leaves respMsgBegin at 'B'; a CR before an LF stays in the token
				// until ParseHeader trims it.
				bool isEmptyLine = false;
				while (!isEmptyLine)
				{
					// One extra \n to end headers section
					if (responseBytes[respMsgBegin] == 10)
					{
						isEmptyLine = true;

						// Eat any additional new lines
						while (responseBytes[respMsgBegin] == 10)
						{
							respMsgBegin++;
						}
					}
					else
					{
						// Get next header token
						int pos = respMsgBegin;
						int lenToken = 0;
						while (responseBytes[respMsgBegin] != 10)
						{
							respMsgBegin++;
							lenToken++;
						}

						// Convert response bytes to UTF-8 string
						UTF8Encoding utf8 = new UTF8Encoding();
						// Each header line is decoded on its own as UTF-8.
						string token = utf8.GetString(responseBytes, pos, lenToken);

						// Parse token string
						this.ParseHeader(token);

						// Move over \n for next line
						respMsgBegin++;
					}
				}

				string sessionIdStr = (string)this.responseHeaders[TcServerRequestWrapper.RESPONSE_HEADER_SESSIONID];
				this.tspSession.SetSessionId(sessionIdStr);

				string isCompressed = (string)this.responseHeaders[TcServerRequestWrapper.RESPONSE_HEADER_COMPRESSION];
				// Byte length of the body that follows the headers.
				int responseLen = responseBufPos - respMsgBegin;
				// The match is exact and case-sensitive; "True" leaves the body undecompressed.
				if (isCompressed != null && isCompressed.Equals("true"))
				{
					using GZipStream gzipIn = new System.IO.Compression.GZipStream(new MemoryStream(responseBytes, respMsgBegin, responseLen), CompressionMode.Decompress);
					// Inflates into a buffer doubled whenever it fills, reusing responseBufPos as
					// the inflated length. Example: after 16384 bytes the buffer becomes 32768 and
					// the next read fills the remaining 16384.
					byte[] inflatedBuf = new byte[RESPONSE_BUF_MAX_SIZE];
					int lenInflated = gzipIn.Read(inflatedBuf, 0, inflatedBuf.Length);
					responseBufPos = 0;
					while (lenInflated > 0)
					{
						responseBufPos += lenInflated;
						if (responseBufPos >= inflatedBuf.Length)
						{
							byte[] newInflateBuf = new byte[(inflatedBuf.Length << 1)];
							Array.Copy(inflatedBuf, 0, newInflateBuf, 0, responseBufPos);
							inflatedBuf = newInflateBuf;
						}
						lenInflated = gzipIn.Read(inflatedBuf, responseBufPos, inflatedBuf.Length - responseBufPos);
					}
					unsafe
					{
						// The cast through Array reinterprets the byte array as sbyte[], and fixed
						// pins it so the string constructor can decode the given range as UTF-8.
						fixed (sbyte* inflatedChar = (sbyte[])(Array)inflatedBuf)
						{
							responseContent = new string(inflatedChar, 0, responseBufPos, Encoding.UTF8);
						}
					}
				}
				else
				{
					unsafe
					{
						fixed (sbyte* responseChar = (sbyte[])(Array)responseBytes)
						{
							responseContent = new string(responseChar, respMsgBegin, responseLen, Encoding.UTF8);
						}
					}
				}

				// Reached only after the reply is fully parsed.
				this.executionCompleted = true;
			}
			finally
			{
				// Runs on success and on failure alike, ending the native request.
				TcServerRequest.TcServerProxy_Complete();
			}

			return responseContent;
		}

		/// <summary>
		/// Sends the shutdown header line, the formatted headers and EOF, then completes the
		/// request without reading any reply. Unlike Execute, it adds the session header only when
		/// the id is not empty, and it does not call Init.
		/// </summary>
		public void ShutdownServer()
		{
			int errorCode = 0;

			string firstLine = TcServerRequestWrapper.HEADER_SHUTDOWN_SERVER + LINE_SEPARATOR;

			//Set Session
			string sessionId = this.tspSession.GetSessionId();
			if (sessionId != null && sessionId.Length != 0)
			{
				this.requestHeaders[TcServerRequestWrapper.HEADER_SESSIONID] = sessionId;
			}
			string body = FormatHeaders();

			if (body == null)
			{
				TcServerRequest.ThrowTcServerNetBindingException(TCSERVERPROXYERR_TCSERVERBINDING_BAD_ARG);
			}
			// prepend shutdown headers

			string strOutput = firstLine + body;
			UTF8Encoding utf8 = new UTF8Encoding();
			byte[] headBytes = null;
			try
			{

				// Any exception while encoding becomes a TSPRuntimeException with code -1.
				headBytes = utf8.GetBytes(strOutput.ToCharArray());
			}
			catch (Exception)
			{
				TcServerRequest.GenerateLocalTSPException(-1, Msg.tspexception_utf8_conv);
			}

			errorCode = TcServerRequest.TcServerProxy_SendNoAck(headBytes);
			if (errorCode <= -1)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			errorCode = TcServerProxy_SendEOF();
			if (errorCode <= -1)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			DoComplete();
		}

		/// <summary>
		/// Used only for streamed bodies: the header block and an EOF go out, and the caller then
		/// reads the proxy's first instruction.
		/// </summary>
		private void SubmitRequestHeader()
		{
			int errorCode = 0;

			// Send Request header
			string headerBlock = this.FormatHeaders();

			if (headerBlock == null)
			{
				TcServerRequest.ThrowTcServerNetBindingException(TCSERVERPROXYERR_TCSERVERBINDING_BAD_ARG);
			}
			UTF8Encoding utf8 = new UTF8Encoding();
			byte[] headBytes = null;
			try
			{

				headBytes = utf8.GetBytes(headerBlock.ToCharArray());
			}
			catch (Exception)
			{
				TcServerRequest.GenerateLocalTSPException(-1, Msg.tspexception_utf8_conv);
			}

			errorCode = TcServerRequest.TcServerProxy_SendNoAck(headBytes);
			if (errorCode <= -1)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			errorCode = TcServerRequest.TcServerProxy_SendEOF();
			if (errorCode <= -1)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}
		}

		/// <summary>
		/// Reads into the shared responseBuf; Execute treats the result as an instruction code, not
		/// a byte count.
		/// </summary>
		public int WaitForTspInstruction()
		{
			return respStream.Read(responseBuf);
		}

		/// <summary>
		/// Same read as WaitForTspInstruction, but the result is handled as a byte count, -1 for
		/// the end, or an error below -1.
		/// </summary>
		public int ReadTspResponse()
		{
			return respStream.Read(this.responseBuf);
		}

		/// <summary>
		/// Uses the acknowledged Send, not SendNoAck, and returns the EOF result. Any exception in
		/// the try, from encoding or from the native call, is reported with the UTF-8 conversion
		/// message.
		/// </summary>
		public int SendCompleteRequest(string msg)
		{
			int errorCode = 0;

			if (msg == null)
			{
				TcServerRequest.ThrowTcServerNetBindingException(TCSERVERPROXYERR_TCSERVERBINDING_BAD_ARG);
			}

			try
			{
				UTF8Encoding utf8 = new UTF8Encoding();
				errorCode = TcServerRequest.TcServerProxy_Send(utf8.GetBytes(msg));
			}
			catch (Exception)
			{
				TcServerRequest.GenerateLocalTSPException(-1, Msg.tspexception_utf8_conv);
			}

			// Does the send return any relevant error?
			if (errorCode < 0)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			// Send EOF
			errorCode = TcServerRequest.TcServerProxy_SendEOF();
			if (errorCode <= -1)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			return errorCode;
		}

		/// <summary>
		/// Creates a default provider for the request's locale when none was set. It reads the
		/// challenge as "name:value" lines, keeps host, port and realm, and ignores other names and
		/// lines whose colon is first. Only the text up to the next colon is kept, so "host:abc:1"
		/// gives "abc"; missing fields stay empty.
		/// </summary>
		private int ProcessCredentialRequest()
		{
			int errorCode = -1;

			if (proxyCredentialProvider == null)
			{
				proxyCredentialProvider = new DefaultCredentialProvider(GetLocale());
			}

			// Read client challenge
			byte[] serverCredRequestBuf = new byte[RESPONSE_BUF_MAX_SIZE];
			// A negative read count means the challenge could not be read.
			int byteRead = this.respStream.Read(serverCredRequestBuf);
			if (byteRead < 0)
			{
				throw new TSPProtocolException(Msg.tspexception_credential);
			}

			MemoryStream ms = new MemoryStream(serverCredRequestBuf, 0, byteRead);
			StreamReader reader = new StreamReader(ms);

			string line;
			string host = "";
			string port = "";
			string realm = "";

			while ((line = reader.ReadLine()) != null)
			{
				if (line.IndexOf(":") > 0)
				{
					string[] splitToks = line.Split(":".ToCharArray());
					string header = splitToks[0];
					string value = splitToks[1];
					if (header.Equals("host"))
					{
						host = value;
					}
					else if (header.Equals("port"))
					{
						port = value;
					}
					else if (header.Equals("realm"))
					{
						realm = value;
					}
				}
			}

			// Get client credential for challenge
			AuthScope authScope = new AuthScope(host, port, realm);
			Credential credential = null;
			try
			{
				credential = proxyCredentialProvider.GetCredential(authScope);
			}
			catch (CredentialsUnavailableException)
			{
				// The provider's CredentialsUnavailableException becomes a TSPRuntimeException
				// with code -1.
				TcServerRequest.GenerateLocalTSPException(-1, Msg.tspexception_credential_unavailable);
			}

			// Respond to challenge
			string clientCredentialResponse = "user:" + credential.User + LINE_SEPARATOR
							+ "password:" + credential.Password + LINE_SEPARATOR
							+ "domain:" + credential.Domain + LINE_SEPARATOR;

			// Ends like the header block, with a blank line and a NUL.
			clientCredentialResponse += LINE_SEPARATOR;
			clientCredentialResponse += '\0';
			UTF8Encoding utf8 = new UTF8Encoding();
			byte[] credBytes = null;
			try
			{

				credBytes = utf8.GetBytes(clientCredentialResponse.ToCharArray());
			}
			catch (Exception)
			{
				TcServerRequest.GenerateLocalTSPException(-1, Msg.tspexception_utf8_conv);
			}

			errorCode = TcServerProxy_SendNoAck(credBytes);

			if (errorCode < 0)
			{
				TcServerRequest.ThrowTcServerNetBindingException(errorCode);
			}

			try
			{
				// The next instruction code lands in responseBuf and is returned for Execute's
				// loop to dispatch; an IOException becomes a protocol error.
				errorCode = this.respStream.Read(this.responseBuf);
			}
			catch (IOException)
			{
				throw new TSPProtocolException(Msg.tspexception_credential);
			}

			return errorCode;
		}

		/// <summary>
		/// Set before Execute to replace the default provider that ProcessCredentialRequest would
		/// create.
		/// </summary>
		public void SetCredentialProvider(CredentialProvider credProv)
		{
			this.proxyCredentialProvider = credProv;
		}

		public CredentialProvider GetCredentialProvider()
		{
			return this.proxyCredentialProvider;
		}

		/// <summary>
		/// "en_US" becomes "en-US" before CreateSpecificCulture. An absent header yields
		/// CurrentCulture, while a header set to an empty string yields null.
		/// </summary>
		private CultureInfo GetLocale()
		{
			// Set locale if passed in
			CultureInfo locale = null;
			string localeStr = (string)this.requestHeaders[TcServerRequestWrapper.HEADER_LOCALE];
			if (localeStr != null && localeStr.Length > 0)
			{
				localeStr = localeStr.Replace('_', '-');
				locale = CultureInfo.CreateSpecificCulture(localeStr);
			}
			else if (localeStr == null)
			{
				locale = CultureInfo.CurrentCulture;
			}

			return locale;
		}

		/// <summary>
		/// Splits at the first '=' only, so "a=b=c" gives header "a" and value "b=c"; a line with
		/// no '=' gets an empty value. Hashtable.Add throws if a header name repeats.
		/// </summary>
		private void ParseHeader(string headerString)
		{
			string[] toks = headerString.Split(new char[] { '=' }, 2);
			string header = null;
			string value = null;

			if (toks.Length == 2)
			{
				header = toks[0].Trim();
				value = toks[1].Trim();
			}
			else if (toks.Length == 1)
			{
				header = toks[0].Trim();
				value = "";
			}
			this.responseHeaders.Add(header, value);
		}


		/// <summary>
		/// Static, so it ends the native request without needing an instance.
		/// </summary>
		public static void DoComplete()
		{
			TcServerRequest.TcServerProxy_Complete();
		}

		/// <summary>
		/// Returns null before a reply has been parsed or when the reply lacks this header.
		/// </summary>
		public string GetResponseCode()
		{
			return (string)this.responseHeaders[TcServerRequestWrapper.RESPONSE_HEADER_RESPONSE_CODE];
		}

		public string GetResponseText()
		{
			return (string)this.responseHeaders[TcServerRequestWrapper.RESPONSE_HEADER_RESPONSE_TEXT];
		}

		public string GetContentType()
		{
			return (string)this.responseHeaders[TcServerRequestWrapper.RESPONSE_HEADER_CONTENT_TYPE];
		}
	}
}
