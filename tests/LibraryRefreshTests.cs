using System;
using System.Threading.Tasks;
using dalralia.login.eas.library;
using Microsoft.Identity.Client;
using Xunit;

namespace dalralia.login.eas.tests
{
    public class LibraryRefreshTests : IClassFixture<AccountServer>
    {
        private readonly AccountServer _server;

        public LibraryRefreshTests(AccountServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task RefreshExchangesTheRefreshTokenUnlessTheServiceRefusesIt()
        {
            var cache = new MemoryTokenCache();
            var handler = new DalrotiaIdentityHandler(new ServerConfiguration(_server.BaseUrl), cache);
            Assert.True(await handler.Login());
            var pairedRefreshToken = cache.GetRefreshToken();
            // Clearing the user here means the later UserName check can pass only if Refresh
            // fetched and persisted the user itself.
            cache.PersistMe(null);

            Assert.True(await handler.Refresh());
            Assert.NotEqual(pairedRefreshToken, cache.GetRefreshToken());
            Assert.Equal("alice", cache.Me.UserName);

            // The service refuses the paired refresh token once it has been exchanged, so a fresh
            // handler and cache holding it must get false from Refresh.
            Assert.False(await new DalrotiaIdentityHandler(new ServerConfiguration(_server.BaseUrl), new MemoryTokenCache { RefreshToken = pairedRefreshToken }).Refresh());
        }

        private class ServerConfiguration : Configuration
        {
            public ServerConfiguration(string authority)
            {
                Authority = authority;
            }

            public override string Authority { get; }
            public override string RegistrySubPath => "";
            public override string RegistryPath => "";
            public override string HardwareId => "test-hardware";
        }

        /// <summary>
        /// What a library caller hands in: keeps the tokens and user in memory.
        /// </summary>
        private class MemoryTokenCache : ITokenCacheHelper
        {
            public string RefreshToken { get; set; }
            public string AccessToken { get; private set; }
            public Me Me { get; private set; }

            /// <summary>
            /// The MSAL cache hooks throw, so any call to them on this path would fail the test;
            /// only the Persist and Get members are expected to be used.
            /// </summary>
            public TokenCache GetUserCache() => throw new NotSupportedException();
            public void AfterAccessNotification(TokenCacheNotificationArgs args) => throw new NotSupportedException();
            public void PersistAccessToken(string accessToken) => AccessToken = accessToken;
            public void PersistRefreshToken(string refreshToken) => RefreshToken = refreshToken;
            public void PersistExpirationTime(DateTime time) { }
            public string GetRefreshToken() => RefreshToken;
            public string GetAccessToken() => AccessToken;
            public void PersistMe(Me me) => Me = me;
        }
    }
}
