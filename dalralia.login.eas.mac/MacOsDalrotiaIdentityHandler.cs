/*
 * Refreshes the session by running the token tool's refresh operation on a thread-pool thread and
 * reports success when the tool printed a non-blank first line; everything else comes from
 * DalrotiaIdentityHandler.
 */
using System.Threading.Tasks;
using dalralia.login.eas.library;

namespace dalralia.login.eas.mac
{
    internal class MacOsDalrotiaIdentityHandler : DalrotiaIdentityHandler
    {
        public MacOsDalrotiaIdentityHandler(IConfiguration configuration, ITokenCacheHelper tokenCacheHelper) : base(
            configuration, tokenCacheHelper)
        {
        }

        public override async Task<bool> Refresh()
        {
            return await Task.Run(() =>
            {
                var accessToken = new AccessToken();
                var refresh = accessToken.RefreshAccessToken();
                return !string.IsNullOrWhiteSpace(refresh);
            });
        }
    }
}
