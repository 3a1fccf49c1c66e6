/*
 * Fetches the VPN node list from APIServer using AccountManager's current access token, so
 * AccountManager must already hold AuthData.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VPN.API;

namespace VPN.Core
{
    public class LocationsManager
    {
        private AccountManager accountManager;
        
        public LocationsManager(AccountManager accountManager)
        {
            this.accountManager = accountManager;
        }

        public async Task<IList<VpnNode>> GetNodeList()
        {
            return await APIServer.GetNodeList(accountManager.AuthData.AccessToken);
        }
    }
}
