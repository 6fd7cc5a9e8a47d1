/*
 * Defines the exceptions for server proxy failures. The TSP types derive from TSPException, which
 * carries a numeric error code beside the message. Their one-argument constructors take a fixed
 * default code from TcServerRequest. CredentialsUnavailableException derives straight from
 * Exception, so catching TSPException does not catch it.
 */
using System;

namespace Teamcenter.Net.TcServerProxy.Client
{
	public class TSPException : Exception
	{
		private int errorCode;

		public TSPException(int errorCode, string message) : base(message)
		{
			this.errorCode = errorCode;
		}

		public int GetErrorCode()
		{
			return this.errorCode;
		}
	}

	public class TSPRuntimeException : TSPException
	{
		public TSPRuntimeException(int errorCode, string message) : base(errorCode, message)
		{
		}

		/// <summary>
		/// The two-argument constructor lets a caller keep a specific binding code instead of this
		/// default.
		/// </summary>
		public TSPRuntimeException(string message) : base(TcServerRequest.TSP_RUNTIMEEXCEPTION_CODE, message)
		{
		}
	}

	public class TSPConnectionException : TSPException
	{
		public TSPConnectionException(string message) : base(TcServerRequest.TSP_CONNECTIONEXCEPTION_CODE, message)
		{
		}
	}

	public class TSPProtocolException : TSPException
	{
		public TSPProtocolException(int errorCode, string message) : base(errorCode, message)
		{
		}

		public TSPProtocolException(string message) : base(TcServerRequest.TSP_PROTOCOLEXCEPTION_CODE, message)
		{
		}
	}

	public class TSPUnrecognisedException : TSPException
	{
		public TSPUnrecognisedException(string message) : base(TcServerRequest.TSP_UNRECOGNIZEDEXCEPTION_CODE, message)
		{
		}
	}

	// Thrown by a credential provider that can't get credentials.
	public class CredentialsUnavailableException : Exception
	{
		public CredentialsUnavailableException(string message) : base(message)
		{
		}
	}
}
