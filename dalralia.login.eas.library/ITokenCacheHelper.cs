/*
 * Declares the store through which the identity handler saves and reads tokens, their expiry and
 * the user profile, with hooks for a Microsoft Identity Client token cache.
 */
using System;

using Microsoft.Identity.Client;

namespace dalralia.login.eas.library
{
    public interface ITokenCacheHelper
    {
        TokenCache GetUserCache();

        void AfterAccessNotification(TokenCacheNotificationArgs args);

        void PersistAccessToken(string accessToken);
        void PersistRefreshToken(string refreshToken);
        void PersistExpirationTime(DateTime time);

        string GetRefreshToken();
        string GetAccessToken();

        void PersistMe(Me me);
    }
}
