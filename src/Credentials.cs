/*
 * Gets the credentials for a server log-in challenge. A CredentialProvider turns an AuthScope of
 * host, port and realm into a Credential of user, password and domain. DefaultCredentialProvider
 * gets them by prompting at the console, using Msg resource texts in the locale it was given.
 */
using System;
using System.Globalization;
using Teamcenter.Net.TcServerProxy.Client.res.Msg;

namespace Teamcenter.Net.TcServerProxy.Client
{
	public interface CredentialProvider
	{
		Credential GetCredential(AuthScope scope);
	}

	// The host, port and realm of a log-in challenge.
	public class AuthScope
	{
		public AuthScope(string host, string port, string realm)
		{
			this.Host = host;
			this.Port = port;
			this.Realm = realm;
		}

		public string Host { get; }
		public string Port { get; }
		public string Realm { get; }
	}

	public class Credential
	{
		public Credential(string user, string password, string domain)
		{
			this.User = user;
			this.Password = password;
			this.Domain = domain;
		}

		public string User { get; }
		public string Password { get; }
		public string Domain { get; }
	}

	// Asks the user at the console for the credentials of a challenge.
	internal class DefaultCredentialProvider : CredentialProvider
	{
		private CultureInfo locale;

		public DefaultCredentialProvider(CultureInfo locale)
		{
			this.locale = locale;
		}

		public Credential GetCredential(AuthScope scope)
		{
			// The resource text is used as a format string, with host, port and realm as its three
			// arguments.
			Console.WriteLine(this.Text("credential_prompt"), scope.Host, scope.Port, scope.Realm);
			string user = this.Ask("credential_user");
			// ReadLine gives null when input has run out. A null or empty user name throws before
			// the password and domain are asked for.
			if (user == null || user.Length == 0)
			{
				throw new CredentialsUnavailableException(this.Text("tspexception_credential_unavailable"));
			}
			string password = this.Ask("credential_password");
			// Password and domain are not checked and may be empty or null.
			string domain = this.Ask("credential_domain");
			return new Credential(user, password, domain);
		}

		private string Ask(string prompt)
		{
			Console.Write(this.Text(prompt));
			return Console.ReadLine();
		}

		private string Text(string name)
		{
			return Msg.ResourceManager.GetString(name, this.locale);
		}
	}
}
