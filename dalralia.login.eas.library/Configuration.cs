/*
 * Holds the shared settings for the identity handler: the key names for stored values, default
 * client credentials, scopes, endpoints and the login polling window. The registry location and
 * the hardware identifier are left to concrete subclasses. A subclass can override the client
 * identity, pairing mode, scopes and endpoints.
 */
using System;

using IOPath = System.IO.Path;

namespace dalralia.login.eas.library
{
    public abstract class Configuration : IConfiguration
    {
        public static string Tenant { get; } = "common";

        /// <summary>
        /// Subclasses must supply these three values, and HardwareId is sent as the hardware_id
        /// field of each pairing request.
        /// </summary>
        public abstract string RegistrySubPath { get; }
        public abstract string RegistryPath { get; }
        public abstract string HardwareId { get; }

        public string RedirectUri { get => "msal00000000-0000-0000-0000-000000000000://auth"; }
        public bool UseGlobalContext { get; set; } = false;
        public bool UseIntegratedWindowsAuth { get; set; } = false;

        public string ConfigurationAccessTokenName { get; } = "AccessToken";
        public string ConfigurationRefreshTokenName { get; } = "RefreshToken";
        public string ConfigurationExpiresOnKeyName { get; } = "ExpiresOn";
        public string ConfigurationTokenCacheName { get; } = "TokenCache";
        public string ConfigurationBaseUrlKeyName { get; } = "BaseUrl";
        public string ConfigurationClientIdKeyName { get; } = "ClientId";
        public string ConfigurationPairingModeKeyName { get; } = "PairingMode";
        public string ConfigurationClientSecretKeyName { get; } = "ClientSecret";
        public string ConfigurationScopesKeyName { get; } = "RequestScopes";
        /// <summary>
        /// ClientId and ClientSecret form the Basic credentials of every token and pairing request,
        /// so overriding them changes both login paths.
        /// </summary>
        public virtual string ClientId { get; } = "YOUR_CLIENT_ID";
        public virtual string PairingMode { get; } = "user";
        public virtual string ClientSecret { get; } = String.Empty;
        public virtual string Scopes { get; } = "printing accounts";
        public virtual string LogoutUrl { get; } = "https://login.microsoftonline.com/common/oauth2/logout";
        public virtual string Authority { get; } = "https://account.login-service.example";
        /// <summary>
        /// Login polls for the pairing result until this window has passed, 65 minutes by default,
        /// and then gives up with false.
        /// </summary>
        public TimeSpan PollingTimeout { get; } = TimeSpan.FromMinutes(65.0);
    }
}
