/*
 * Holds the Microsoft identity settings that Office365Authentication passes to MSAL: the
 * application client id, the localhost redirect URI, and the scopes requested for every token.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using ManicTime.Office365Calendar;
	using Microsoft.Identity.Client;

	/// <remarks>
	/// For docs, see: https://docs.microsoft.com/en-us/graph/auth-register-app-v2
	///                https://docs.microsoft.com/en-us/azure/active-directory/develop/active-directory-v2-limitations#scopes-and-permissions
	/// </remarks>
	public static class AuthenticationConstants
	{
		/// <summary>
		/// offline_access asks for a refresh token, which MSAL needs to renew tokens silently
		/// without prompting the user.
		/// </summary>
		public static string[] GraphScopes = new string[] { "openid", "offline_access", "Calendars.Read", "User.Read" };
		public const string ClientId = "YOUR-CLIENT-ID";
		public const string ReplyUri = "http://localhost";
	}
}
