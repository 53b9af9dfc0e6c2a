using System.Threading.Tasks;

namespace RemoteProxies
{
    /// <summary>
    /// The server's user service; the desktop program hands in its proxy.
    /// </summary>
    public interface IUserServer
    {
        /// <summary>
        /// Calls the named authentication method of the server with the user's credentials.
        /// </summary>
        Task<AuthenticationResult> Authenticate(string method, UserCredentials credentials, bool interactive);
    }

    public class UserCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public class AuthenticationResult
    {
        public AuthenticationStatus Status { get; set; }
    }

    public enum AuthenticationStatus
    {
        Ok,
        InvalidCredentials
    }
}
