namespace Zalritor.Core.Net
{
    /// <summary>
    /// Reads the version gate's answer (getPhotonAppIDregion.php: cipher~region~newestVersion~downloadUrl~sha256,
    /// the last two optional) against this build's version, as phpLogin reads it at login.
    /// </summary>
    public static class VersionGate
    {
        public struct Result
        {
            public bool UpdateRequired;
            public int NewestVersion;
            public string DownloadUrl;
            public string Sha256;
        }

        /// <summary>An answer without a readable newest version (an inform- message, a short reply) requires nothing.</summary>
        public static Result Evaluate(int thisVersion, string reply)
        {
            var result = new Result { DownloadUrl = "", Sha256 = "" };
            string[] parts = (reply ?? "").Trim().Split('~');
            if (parts.Length < 3 || !int.TryParse(parts[2], out result.NewestVersion)) return result;
            if (parts.Length >= 4) result.DownloadUrl = parts[3];
            if (parts.Length >= 5) result.Sha256 = parts[4];
            result.UpdateRequired = thisVersion < result.NewestVersion;
            return result;
        }
    }
}
