using System;

namespace Zalritor.UI
{
    /// <summary>
    /// The gate for external links the lobby page asks to open: https only, to the Brarivia site
    /// (brarivia.us and its subdomains), no credentials in the URL.
    /// </summary>
    public static class OpenUrlAllowlist
    {
        private static readonly string[] AllowedHosts = { "brarivia.us" };

        public static bool IsAllowed(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0) return false;
            string host = uri.IdnHost.ToLowerInvariant();
            foreach (string allowed in AllowedHosts)
            {
                if (host == allowed || host.EndsWith("." + allowed, StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
