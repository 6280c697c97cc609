/*
 * Declares the settings the identity handler reads: key names for stored values, client
 * credentials, pairing mode, scopes, endpoints, the device's hardware identifier and the pairing
 * poll timeout. Only the two flags can be set, and everything else is read-only.
 */
using System;

namespace dalralia.login.eas.library
{
    public interface IConfiguration
    {
        bool UseGlobalContext { get; set; }
        bool UseIntegratedWindowsAuth { get; set; }

        string RegistryPath { get; }
        string RegistrySubPath { get; }
        string ConfigurationAccessTokenName { get; }
        string ConfigurationRefreshTokenName { get; }
        string ConfigurationExpiresOnKeyName { get; }
        string ConfigurationBaseUrlKeyName { get; }
        string ConfigurationTokenCacheName { get; }
        string ConfigurationScopesKeyName { get; }
        string ConfigurationClientIdKeyName { get; }
        string ConfigurationPairingModeKeyName { get; }
        string ConfigurationClientSecretKeyName { get; }

        string ClientId { get; }
        string PairingMode { get; }
        string ClientSecret { get; }
        string RedirectUri { get; }
        string LogoutUrl { get; }
        string Scopes { get; }
        string Authority { get; }
        string HardwareId { get; }

        /// <summary>
        /// This is how long Login keeps polling the token endpoint after opening the browser.
        /// </summary>
        TimeSpan PollingTimeout { get; }
    }

}
