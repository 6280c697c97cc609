/*
 * Declares login and logout, where each completes with true on success and false otherwise.
 */
using System.Threading.Tasks;

namespace dalralia.login.eas.library
{
    public interface IIdentityHandler
    {
        Task<bool> Login();

        Task<bool> LoginViaIntegratedWindowsAuthentication();

        Task<bool> Logout();
    }
}
