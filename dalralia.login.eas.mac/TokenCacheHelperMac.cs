/*
 * Connects the MSAL token cache to local storage. GetUserCache creates one TokenCache and
 * registers two hooks: before each access the serialized cache is loaded from UserDefaults as
 * base64, and after an access that changed it, the refresh and access token secrets are pulled out
 * of the serialized JSON and handed to the shared AccessToken object, which stores them through
 * the external tool, before the whole cache is saved back to UserDefaults. Other methods store the
 * expiry time and user details in UserDefaults and read the base URL and the current access token.
 */
using dalralia.login.eas.library;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Serilog;

namespace dalralia.login.eas.mac
{
    class TokenCacheHelperMac : ITokenCacheHelper
    {
        private IConfiguration Configuration { get; }

        /// <summary>
        /// One instance for the helper's lifetime, so the refresh and access tokens from the two
        /// Persist calls are combined before the tool writes them.
        /// </summary>
        private AccessToken _accessToken = new AccessToken();

        private TokenCache usertokenCache;

        public TokenCacheHelperMac(IConfiguration configuration)
        {
            Log.Debug("Entering " + GetType().FullName + " TokenCacheHelperMac()");

            Configuration = configuration;

            Log.Debug("Leaving " + GetType().FullName + " TokenCacheHelperMac()");
        }

        public TokenCache GetUserCache()
        {
             Log.Debug("Entering " + GetType().FullName + " GetUserCache()");

            // Created lazily and reused, so the hooks are registered only once.
            if (usertokenCache == null)
            {
                usertokenCache = new TokenCache();
                usertokenCache.SetBeforeAccess(BeforeAccessNotification);
                usertokenCache.SetAfterAccess(AfterAccessNotification);
            }

            Log.Debug("Leaving " + GetType().FullName + " GetUserCache()");
            return usertokenCache;
        }

        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
             Log.Debug("Entering " + GetType().FullName + " BeforeAccessNotification()");

            // Loads the stored base64 value, written in AfterAccessNotification, into
            // args.TokenCache.
            Log.Verbose("Reading user cache from registry");

            try
            {
                // A missing key leaves the cache untouched, as on first use; an invalid base64
                // string or cache blob is logged and rethrown to MSAL.
                var b64string = UserDefaults.ValueForKeyLocal(Configuration.ConfigurationTokenCacheName);
                if (b64string == null)
                {
                    Log.Information("user cache from registry is empty");
                    Log.Debug("Leaving " + GetType().FullName + " BeforeAccessNotification()");
                    return;
                }
                args.TokenCache.DeserializeMsalV3(Convert.FromBase64String(b64string));
            }
            catch (Exception e)
            {
                Log.Error(e, "Reading TokenCache from registry failed.");
                throw;
            }
            
            Log.Debug("Leaving " + GetType().FullName + " BeforeAccessNotification()");
        }

        private string GetSecretFor(JObject jObject, string key)
        {
            Log.Debug("Entering " + GetType().FullName + " " + MethodInfo.GetCurrentMethod().Name + "()");

            // Finds the root entry whose Key equals key, takes the first item of its Value as
            // text, turns escaped quotes back into plain quotes and parses the result as JSON to
            // return its secret property. For example the Value item {\"secret\":\"abc\"} becomes
            // {"secret":"abc"} and yields abc. Any missing step gives null.
            var entry = jObject?["root"]
                ?.FirstOrDefault(x => x["Key"]?.Value<string>() == key)?["Value"]?.FirstOrDefault()?.Value<string>()
                ?.Replace("\\\"", "\"");
            
            if (entry == null)
            {
                Log.Warning("Could not find '" + key + "' in tokencache json");
                Log.Debug("Leaving " + GetType().FullName + " " + MethodInfo.GetCurrentMethod().Name + "()");
                return null;
            }
            
            // A Value item that is not valid JSON is logged and null is returned instead of
            // throwing.
            try
            {
                Log.Debug("Leaving " + GetType().FullName + " " + MethodInfo.GetCurrentMethod().Name + "()");
                return JObject.Parse(entry)?["secret"]?.Value<string>();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when searching tokencache for '" + key + "'");
            }
            Log.Debug("Leaving " + GetType().FullName + " " + MethodInfo.GetCurrentMethod().Name + "()");
            return null;
        }

        public void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            Log.Debug("Entering " + GetType().FullName + " AfterAccessNotification()");

            // Unchanged caches are not written, so plain reads cost no storage calls.
            if (args.HasStateChanged)
            {
                Log.Verbose("Writing changed tokens to registry");
                // Wraps the serialized cache in a root property so it parses as one JSON object
                // that GetSecretFor can search.
                var json = "{\"root\" : " + System.Text.Encoding.Default.GetString(args.TokenCache.SerializeMsalV3()) + " }";
                try
                {
                    var jObject = JObject.Parse(json);
                    // The refresh token must go first: AccessToken.SetTokens writes only when the
                    // access token arrives and both halves are present.
                    PersistRefreshToken(GetSecretFor(jObject, "refresh_tokens"));
                    PersistAccessToken(GetSecretFor(jObject, "access_tokens"));
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error when writing access/refresh token to registry: " + e.Message);
                    throw;
                }

                try
                {
                    Log.Verbose("Writing user cache back to registry");
                    // Serializes again and stores the base64 form that BeforeAccessNotification
                    // decodes; it stays in memory until UserDefaults.WriteOutLocal is called.
                    UserDefaults.AddValueForKeyLocal(Configuration.ConfigurationTokenCacheName,
                        Convert.ToBase64String(args.TokenCache.SerializeMsalV3()));
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error when writing tokencache to registry");
                    throw;
                }
            }
            Log.Debug("Leaving " + GetType().FullName + " AfterAccessNotification()");
        }

        private static void PersistToRegistry(string valueName, string value)
        {
            Log.Debug("Entering " + typeof(TokenCacheHelperMac).Name + " PersistToRegistry()");
            Log.Information("Saving to local collection: " + valueName + "=" + value);

            UserDefaults.AddValueForKeyLocal(valueName, value);

            Log.Debug("Leaving " + typeof(TokenCacheHelperMac).Name + " PersistToRegistry()");
        }

        private void DeleteFromRegistry(string valueName)
        {
            Log.Debug("Entering " + GetType().FullName + " DeleteFromRegistry()");
            Log.Information("Deleting value for key " + valueName + " from local collection");

            UserDefaults.DeleteValueForKeyLocal(valueName);

            Log.Debug("Leaving " + GetType().FullName + " DeleteFromRegistry()");
        }
        
        public void PersistAccessToken(string accessToken)
        {
            _accessToken.SetTokens(accessToken, string.Empty);
        }

        public void PersistRefreshToken(string refreshToken)
        {
            _accessToken.SetTokens(string.Empty, refreshToken);
        }
        

        public void PersistExpirationTime(DateTime time)
        {
            Log.Debug("Entering " + GetType().FullName + " PersistExpirationTime()");

            // Stored as the UTC file-time tick count converted to text.
            PersistToRegistry(Configuration.ConfigurationExpiresOnKeyName, time.ToFileTimeUtc().ToString());

            Log.Debug("Leaving " + GetType().FullName + " PersistExpirationTime()");
        }


        public void PersistMe(Me me)
        {
            PersistToRegistry("UserName", me.UserName);
            PersistToRegistry("UserGUID", me.UserId);
            PersistToRegistry("OrganizationGUID", me.OrganizationId);
        }

        public string GetBaseUrl()
        {
            Log.Debug("Entering " + GetType().FullName + " GetBaseUrl()");

            // The key is RegistrySubPath plus the base-URL key name; with
            // UserDefaultsBackedConfiguration the prefix is empty. If nothing is stored, the
            // configured Authority is used.
            var result = UserDefaults.ValueForKeyLocal(Configuration.RegistrySubPath +
                                                       Configuration.ConfigurationBaseUrlKeyName);
            if (result == null)
            {
                result = Configuration.Authority;
            }

            Log.Debug("Leaving " + GetType().FullName + " GetBaseUrl()");

            return result;
        }

        public string GetRefreshToken()
        {
            throw new InvalidOperationException("Not implemented for macOS");
        }

        public string GetAccessToken()
        {
            // Asks the external tool for the current token rather than reading the MSAL cache;
            // null if the tool fails to start or times out.
            return _accessToken.GetAccessToken();
        }
    }
}
