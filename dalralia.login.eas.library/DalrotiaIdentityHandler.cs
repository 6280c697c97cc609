/*
 * Gets and renews tokens through a device-pairing login against the configured authority. Login
 * first tries Refresh. If that fails, it requests a pairing, opens the returned authorization URL
 * in a browser and polls the token endpoint with the pairing code until the answer is OK or time
 * runs out. Both paths store the access token, refresh token and expiry through the token cache
 * helper, then fetch the user profile and store it too. Logout clears both stored tokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;

using Newtonsoft.Json;

using Serilog;

namespace dalralia.login.eas.library
{
    public class DalrotiaIdentityHandler : IIdentityHandler
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// All token reads and writes go through this helper, and the handler keeps no token state
        /// of its own.
        /// </summary>
        private readonly ITokenCacheHelper _tokenCacheHelper;

        public DalrotiaIdentityHandler(IConfiguration configuration,
            ITokenCacheHelper tokenCacheHelper)
        {
            _configuration = configuration;
            _tokenCacheHelper = tokenCacheHelper;
        }

        /// <summary>
        /// Exchanges the stored refresh token for new tokens. It returns false without a request
        /// when no refresh token is stored. It also returns false on a non-OK status or any
        /// exception, which is logged and not rethrown.
        /// </summary>
        public virtual async Task<bool> Refresh()
        {
            if (!String.IsNullOrWhiteSpace(_tokenCacheHelper.GetRefreshToken()))
            {
                try
                {
                    // Starts as NoContent and is overwritten by the AfterCall hook, so the OK
                    // check only passes when a real status of 200 was received.
                    HttpStatusCode statusCode = HttpStatusCode.NoContent;
                    var response = await $"{_configuration.Authority}/oauth/access_token/"
                        .ConfigureRequest(c => c.AfterCall += call => statusCode = call.HttpStatus ?? HttpStatusCode.NoContent)
                        .WithDefaultUserAgent()
                        .WithBasicAuth(_configuration.ClientId, _configuration.ClientSecret)
                        .PostMultipartAsync(e => e.AddString("grant_type", "refresh_token")
                                                  .AddString("scope", _configuration.Scopes)
                                                  .AddString("refresh_token", _tokenCacheHelper.GetRefreshToken())).ReceiveJson() as IDictionary<string, object>;

                    if (statusCode == HttpStatusCode.OK)
                    {
                        // The profile is fetched only after tokens were stored, because WhoAmI
                        // reads its bearer token from the cache.
                        var ret = PersistTokensFromResponse(response);
                        if(ret == true) ret = await GetAndPersistWhoIAm();

                        return ret;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error while refreshing token(s)");
                }
            }

            return false;
        }

        /// <summary>
        /// A successful refresh ends the call with true and no browser, so a fresh pairing needs
        /// Logout first to clear the refresh token.
        /// </summary>
        public async Task<bool> Login()
        {
            //first check for refresh
            if (await Refresh())
            {
                Log.Information("Token(s) have been refreshed. To force a new login, you need to logout first!");
                return true;
            }

            try
            {
                // The pairing response is read dynamically, and its auth_url and pairing_code
                // members are used below.
                var dalrotiaIdentity = await $"{_configuration.Authority}/oauth/pair/"
                    .WithBasicAuth(_configuration.ClientId, _configuration.ClientSecret)
                    .WithDefaultUserAgent()
                    .PostMultipartAsync(e => e.AddString("mode", _configuration.PairingMode)
                                              .AddString("hardware_id", _configuration.HardwareId))
                    .ReceiveJson();

                // Adds prompt=select_account to the authorization URL, and ToString(true) writes
                // any spaces as plus signs.
                var fixedUrl = ((string)dalrotiaIdentity.auth_url).SetQueryParam("prompt", "select_account").ToString(true);

                Log.Information("~> Fixed URL: fixedUrl: {fixedUrl}", fixedUrl);
                // Makes up to five launch attempts. Each tries a direct start first, then the open
                // command, and pauses one second only when both fail. Polling goes ahead even if
                // every attempt fails.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        Process.Start(fixedUrl);
                        break;
                    }
                    catch (System.Exception e)
                    {
                        Log.Information(e, "Could not launch browser process: {Exception} (Try {TryNo})", e, i);
                        try
                        {
                            // https://github.com/dotnet/corefx/issues/10361
                            Process.Start("open", fixedUrl);
                            break;
                        }
                        catch (System.Exception e1)
                        {
                            Log.Information(e1, "Could not launch browser process: {Exception} (Try {TryNo})", e1, i);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(1.0));
                    }
                }

                // The deadline counts from after the browser launch, so with the default a launch
                // at time t stops polling at t plus 65 minutes.
                var timeout = DateTime.Now + _configuration.PollingTimeout;

                // Each pass posts the pairing code. 202 Accepted means the user has not finished
                // signing in, so the loop waits 750 ms and asks again. A non-2xx status makes
                // Flurl throw, and the catch below ends the login with false.
                while (true)
                {
                    if (DateTime.Now >= timeout)
                    {
                        throw new TimeoutException("polling for access token timed out");
                    }

                    HttpStatusCode statusCode = HttpStatusCode.NoContent;

                    var response = await $"{_configuration.Authority}/oauth/access_token/"
                        .ConfigureRequest(c => c.AfterCall += call => statusCode = call.HttpStatus ?? HttpStatusCode.NoContent)
                        .WithDefaultUserAgent()
                        .WithBasicAuth(_configuration.ClientId, _configuration.ClientSecret)
                        .PostMultipartAsync(e => e.AddString("grant_type", "pairing_code")
                                                  .AddString("scope", _configuration.Scopes)
                                                  .AddString("pairing_code", (string)dalrotiaIdentity.pairing_code)).ReceiveJson() as IDictionary<string, object>;

                    if (statusCode == HttpStatusCode.Accepted)
                    {
                        Log.Information("Waiting for user to login in browser process. Time remaining: {TimeRemaining}", timeout - DateTime.Now);
                        Thread.Sleep(TimeSpan.FromMilliseconds(750.0));
                    }
                    else if (statusCode == HttpStatusCode.OK)
                    {
                        var ret = PersistTokensFromResponse(response);
                        if (ret == true) ret = await GetAndPersistWhoIAm();
                        return ret;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while getting token(s) {Error}", ex);
            }

            return false;
        }

        /// <summary>
        /// Fetches the profile with the cached access token as bearer and does not catch errors, so
        /// failures reach the caller.
        /// </summary>
        public async Task<Me> WhoAmI()
        {
            HttpStatusCode statusCode = HttpStatusCode.NoContent;
            var response = await $"{_configuration.Authority}/auth/me/"
                    .ConfigureRequest(c => c.AfterCall += call => statusCode = call.HttpStatus ?? HttpStatusCode.NoContent)
                    .WithDefaultUserAgent()
                    .WithOAuthBearerToken(_tokenCacheHelper.GetAccessToken())
                    .GetJsonAsync<Me>(completionOption: HttpCompletionOption.ResponseContentRead);

            return response;
        }

        /// <summary>
        /// Stores the profile. A failure still counts as success only when PairingMode is exactly
        /// "device", where the profile call is expected to fail.
        /// </summary>
        private async Task<bool> GetAndPersistWhoIAm()
        {
            try
            {
                _tokenCacheHelper.PersistMe(await WhoAmI());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error while getting user information. "
                    + "Could not persist Me. This is expected when PairingMode == device "
                    + "(PairingMode is set to: {PairingMode}).", _configuration.PairingMode);

                return _configuration.PairingMode == "device";
            }

            return true;
        }

        /// <summary>
        /// Returns false when the response has no access_token. Otherwise it stores the access
        /// token, the refresh token and an expiry time, and returns true.
        /// </summary>
        private bool PersistTokensFromResponse(IDictionary<string, object> response)
        {
            if (response == null)
            {
                throw new NullReferenceException(nameof(response));
            }

            Log.Information("Persisting new token(s)...");
            if (response.ContainsKey("access_token"))
            {
                _tokenCacheHelper.PersistAccessToken(response["access_token"] as string);
                _tokenCacheHelper.PersistRefreshToken(response["refresh_token"] as string);
                // The expiry is set one second early: expires_in of 3600 at 12:00:00 stores
                // 12:59:59.
                var expiresOn = DateTime.Now + TimeSpan.FromSeconds(Convert.ToInt32(response["expires_in"]) - 1);
                _tokenCacheHelper.PersistExpirationTime(expiresOn);
                Log.Information("ExpiresOn: {ExpiresOn}", expiresOn);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Completes with false without contacting any server.
        /// </summary>
        public Task<bool> LoginViaIntegratedWindowsAuthentication()
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Clears only the two tokens and leaves the stored expiry and profile in place.
        /// </summary>
        public Task<bool> Logout()
        {
            _tokenCacheHelper.PersistAccessToken(null);
            _tokenCacheHelper.PersistRefreshToken(null);

            return Task.FromResult(true);
        }
    }
}
