/*
 * Holds an Office 365 access token, its expiry, the account email and a serialized token cache
 * with its format. The fields are filled in one of three ways: by constructor, from a fresh MSAL
 * authentication result, or from values saved on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntil { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Stores validUntilUtc unchanged and leaves SerializedTokenCacheFormat null.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntil = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Converting to UTC keeps the same instant but sets offset zero, so stored expiries
            // compare uniformly.
            ValidUntil = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // A string carrying an offset keeps it; one without an offset is read as local
                // time, so ValidUntil need not be UTC here.
                ValidUntil = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (Exception e) when (e is FormatException or ArgumentNullException)
            {
                // An unreadable or missing saved expiry becomes the earliest possible time, so it
                // sorts before any real expiry.
                ValidUntil = DateTimeOffset.MinValue;
            }
            AccessToken = timeline.AccessToken;

            var serializedTokenCache = timeline.SerializedTokenCache;
            // Each saved element is converted to a byte, giving an array of the same length; no
            // saved cache stays null.
            SerializedTokenCache = serializedTokenCache?.Select(x => (byte)x).ToArray();

            // Copied as saved, even when the cache itself is null.
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
