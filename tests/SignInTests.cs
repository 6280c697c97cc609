using System;
using System.Net;
using System.Net.Sockets;
using dalralia.login.eas.library.Properties;
using Xunit;

namespace dalralia.login.eas.tests
{
    public class SignInTests : IClassFixture<AccountServer>
    {
        /// <summary>
        /// The tool prints this when it pairs, and the tests use its absence to show that a run
        /// refreshed instead.
        /// </summary>
        private const string Pairing = "Fixed URL";
        private readonly AccountServer _server;

        public SignInTests(AccountServer server)
        {
            _server = server;
        }

        [Fact]
        public void SignInPairsThenStoresTheTokensExpiryAndUser()
        {
            var home = LoginTool.NewHome(_server.BaseUrl);

            var (exitCode, output) = LoginTool.Run(home);

            Assert.Equal(0, exitCode);
            Assert.Contains(Pairing, output);
            Assert.Contains(GlobalResources.Program_Main_Login_successful, output);
            Assert.NotEmpty(LoginTool.Exec(LoginTool.TokenTool, home, "-g").Output.Trim());
            var settings = LoginTool.Settings(home);
            // ExpiresOn is stored as a Windows file time in UTC and must lie more than 59 minutes
            // ahead of now.
            Assert.True(DateTime.FromFileTimeUtc(long.Parse(settings["ExpiresOn"][0])) > DateTime.UtcNow.AddMinutes(59));
            Assert.Equal("alice", settings["UserName"][0]);
            Assert.True(Guid.TryParse(settings["UserGUID"][0], out _));
            Assert.Equal("org-1", settings["OrganizationGUID"][0]);
        }

        [Fact]
        public void SignInAgainRefreshesThroughTheTokenTool()
        {
            var home = LoginTool.NewHome(_server.BaseUrl);
            LoginTool.Run(home);
            var pairedToken = LoginTool.Exec(LoginTool.TokenTool, home, "-g").Output;

            var (exitCode, output) = LoginTool.Run(home);

            Assert.Equal(0, exitCode);
            Assert.Contains("Token(s) have been refreshed", output);
            Assert.DoesNotContain(Pairing, output);
            // The token read after the second run must differ from the paired one, which shows
            // that the refresh replaced it.
            Assert.NotEqual(pairedToken, LoginTool.Exec(LoginTool.TokenTool, home, "-g").Output);
        }

        [Fact]
        public void SignOutEmptiesTheTokenToolSoTheNextSignInPairs()
        {
            var home = LoginTool.NewHome(_server.BaseUrl);
            LoginTool.Run(home);

            var (exitCode, output) = LoginTool.Run(home, "-o");

            Assert.Equal(0, exitCode);
            Assert.Contains(GlobalResources.Program_Main_Logout_successful, output);
            Assert.Empty(LoginTool.Exec(LoginTool.TokenTool, home, "-g").Output);
            // With the tokens gone, the next run has nothing to refresh and must pair again.
            Assert.Contains(Pairing, LoginTool.Run(home).Output);
        }

        [Fact]
        public void DeviceModeSignsInWithoutUserDetails()
        {
            var home = LoginTool.NewHome(_server.BaseUrl, "device");

            var (exitCode, output) = LoginTool.Run(home);

            Assert.Equal(0, exitCode);
            Assert.Contains(GlobalResources.Program_Main_Login_successful, output);
            var settings = LoginTool.Settings(home);
            Assert.Contains("ExpiresOn", settings.Keys);
            Assert.DoesNotContain("UserName", settings.Keys);
            Assert.DoesNotContain("UserGUID", settings.Keys);
        }

        [Fact]
        public void SignInFailsWhereNothingListens()
        {
            // Binding port 0 takes a free port from the OS, and stopping the listener leaves
            // nothing listening there, so the tool's connection fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var home = LoginTool.NewHome($"http://127.0.0.1:{port}");

            var (exitCode, output) = LoginTool.Run(home);

            Assert.Equal(1, exitCode);
            Assert.Contains(GlobalResources.Program_Main_Login_failed, output);
        }
    }
}
