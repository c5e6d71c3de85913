using System;

namespace Zalritor.UI
{
    /// <summary>
    /// Lets the lobby fetch the player's avatar and banner once per login: the first claim for a login wins,
    /// later claims for the same login are refused until <see cref="Clear"/> (logout).
    /// </summary>
    public class ProfileMediaHydrationGate
    {
        private string _claimedLogin;

        public bool TryClaim(string login)
        {
            if (string.IsNullOrEmpty(login) || string.Equals(login, _claimedLogin, StringComparison.Ordinal))
                return false;
            _claimedLogin = login;
            return true;
        }

        public void Clear()
        {
            _claimedLogin = null;
        }
    }
}
