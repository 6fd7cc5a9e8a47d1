/*
 * Holds the header names passed to and from the server proxy. The HEADER_ constants name request
 * headers, and the RESPONSE_HEADER_ constants name headers read from a reply.
 */
namespace Teamcenter.Net.TcServerProxy.Client
{
	// Names of the request and response headers exchanged with the server proxy.
	public class TcServerRequestWrapper
	{
		public const string HEADER_ENV_NAME = "env_name";
		/// <summary>
		/// The example and the tests set only this header on each request, giving the server URL.
		/// </summary>
		public const string HEADER_SERVER_URL = "server_url";
		public const string HEADER_BASE_SERVER_URL = "base_server_url";
		public const string HEADER_FULL_SERVER_URL = "full_server_url";
		public const string HEADER_GEN_PKCS7_SIGS = "gen_pkcs7_sigs";
		public const string HEADER_SESSIONID = "session_id";
		public const string HEADER_SHUTDOWN_SERVER = "shutdown_server";
		public const string HEADER_LOCALE = "locale";

		/// <summary>
		/// Uses the same name, session_id, as the request header.
		/// </summary>
		public const string RESPONSE_HEADER_SESSIONID = "session_id";
		public const string RESPONSE_HEADER_COMPRESSION = "compression";
		public const string RESPONSE_HEADER_RESPONSE_CODE = "response_code";
		public const string RESPONSE_HEADER_RESPONSE_TEXT = "response_text";
		public const string RESPONSE_HEADER_CONTENT_TYPE = "content_type";
	}
}
