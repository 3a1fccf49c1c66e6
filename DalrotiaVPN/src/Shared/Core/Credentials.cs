/*
 * Holds a user name and password as plain settable strings.
 */
namespace Dalrotia.VPN.Shared.Core
{
    public class Credentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
