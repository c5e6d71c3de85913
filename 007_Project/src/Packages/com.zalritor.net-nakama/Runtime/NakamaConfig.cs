using System.Collections.Generic;

namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// Where <see cref="NakamaSocialProvider"/> finds the Nakama server, and how a login's social token
    /// is handed to the server's identity exchange (custom authentication).
    /// </summary>
    public sealed class NakamaConfig
    {
        public string Scheme = "http";
        public string Endpoint = "127.0.0.1";
        public int Port = 7350;
        public string ServerKey = "defaultkey";
        public string GameChannel = "tankoff";

        /// <summary>Vars of the custom authentication for the exchange; null when there is no credential.</summary>
        public Dictionary<string, string> BuildIdentityExchangeVars(string credential)
        {
            if (string.IsNullOrWhiteSpace(credential)) return null;
            return new Dictionary<string, string> { ["social_token"] = credential.Trim() };
        }
    }
}
