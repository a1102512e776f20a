/*
 * Obtains Microsoft Graph tokens through MSAL and hands each result, with the serialized token
 * cache, to a shared Office365Credentials object. RefreshTokenSilentlyAsync first loads the stored
 * cache into _serializedTokenCache. It then either signs in interactively or lets MSAL renew
 * silently from that cache. An MsalUiRequiredException falls back to interactive sign-in. The MSAL
 * cache callbacks move data through _serializedTokenCache: the before-access hook loads it into
 * MSAL, and the after-access hook writes changed state back.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using Oblatix.ManicTime.Shared.Logging;
	using ManicTime.Office365Calendar;
	using Microsoft.Identity.Client;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	public class Office365Authentication
	{
		private readonly Office365Credentials _globalCredentials;
		/// <summary>
		/// Shared by the cache callbacks and the SetGlobalCredentials calls; it holds whatever was
		/// loaded or last serialized.
		/// </summary>
		private byte[] _serializedTokenCache;
		private const string CacheFormatName = "MsalV3";

		public Office365Authentication(Office365Credentials globalCredentials)
		{
			_globalCredentials = globalCredentials;
		}

		public async Task AuthenticateAsync(CancellationToken cancellationToken)
		{
			var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
				.WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
				.WithRedirectUri(AuthenticationConstants.ReplyUri)
				.Build();

			// No before-access hook is registered here, so interactive sign-in starts from an
			// empty cache. The after-access hook captures the new tokens before
			// SetGlobalCredentials reads the field.
			publicClientApplication.UserTokenCache.SetAfterAccess(SerializeTokenCache);

			var tokenResult = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
				.ExecuteAsync(cancellationToken);

			_globalCredentials.SetGlobalCredentials(tokenResult, _serializedTokenCache, CacheFormatName);
		}

		public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
		{
			try
			{
				// Must run before any MSAL call so that DeserializeTokenCache has the stored cache
				// to load.
				_serializedTokenCache = _globalCredentials.SerializedTokenCache;

				if (shouldAuthenticate)
				{
					await AuthenticateAsync(cancellationToken)
						.ConfigureAwait(false);
				}
				else
				{
					var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
					.WithRedirectUri(AuthenticationConstants.ReplyUri)
					.Build();

					publicClientApplication.UserTokenCache.SetBeforeAccess(DeserializeTokenCache);

					var accounts = await publicClientApplication.GetAccountsAsync()
					                                            .ConfigureAwait(false);

					publicClientApplication.UserTokenCache.SetAfterAccess(SerializeTokenCache);

					var tokenResult = await publicClientApplication
										   .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
										   .ExecuteAsync();

					_globalCredentials.SetGlobalCredentials(tokenResult, _serializedTokenCache, CacheFormatName);
				}
			}
			catch (MsalUiRequiredException)
			{
				await AuthenticateAsync(cancellationToken)
					.ConfigureAwait(false);
			}
			catch (System.Exception ex)
			{
				// Any other failure is logged and rethrown unchanged.
				ApplicationLog.WriteError(ex);
				throw;
			}
		}

		private void DeserializeTokenCache(TokenCacheNotificationArgs args)
		{
			if (_serializedTokenCache != null)
			{
				try
				{
					// If both the MSAL v3 and ADAL v3 formats fail, the errors are only logged and
					// MSAL continues with an empty cache.
					args.TokenCache.DeserializeMsalV3(_serializedTokenCache);
				}
				catch (System.Exception e1)
				{
					ApplicationLog.WriteError(e1);
					try
					{
						args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
					}
					catch (System.Exception e2)
					{
						ApplicationLog.WriteError(e2);
					}
				}
			}
		}

		private void SerializeTokenCache(TokenCacheNotificationArgs args)
		{
			// Skipping unchanged accesses keeps the loaded cache in the field when MSAL modified
			// nothing.
			if (args.HasStateChanged)
			{
				_serializedTokenCache = args.TokenCache.SerializeMsalV3();
			}
		}
	}
}
