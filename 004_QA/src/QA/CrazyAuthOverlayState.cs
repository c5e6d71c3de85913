namespace Zalritor.QA
{
    using System;

    /// <summary>
    /// Internal helpers for <c>CrazyGamesAuthOverlay</c> – the small CanvasGroup
    /// that floats in the corner of the title screen. Extracted as pure functions so the
    /// sign-in state, banner slot and reward-notice gates can be tested on their own.
    /// </summary>
    public static class CrazyAuthOverlayState
    {
        public const string JwtInvalidSnippet = "Crazygames sign-in expired";

        public static bool IsJwtErrorFormText(string formText)
        {
            if (string.IsNullOrEmpty(formText)) return false;
            return formText.IndexOf(JwtInvalidSnippet, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string BuildAuthCrazyJson(bool linked, string username, bool tokenPresent)
        {
            // Hand-rolled JSON to avoid pulling JsonUtility across the assembly.
            string u = EscapeJson(username ?? "");
            return "{\"linked\":" + (linked ? "true" : "false") +
                   ",\"username\":" + u +
                   ",\"tokenPresent\":" + (tokenPresent ? "true" : "false") + "}";
        }

        /// <summary>
        /// True when a CrazyGames banner slot should be enabled: only while in the lobby,
        /// and only for the <c>login</c> or <c>lobby</c> <paramref name="phase"/>.
        /// </summary>
        public static bool ShouldEnableBannerSlot(string phase, bool isInLobby)
        {
            if (!isInLobby) return false;
            if (string.IsNullOrEmpty(phase)) return false;
            return phase == "login" || phase == "lobby";
        }

        /// <summary>
        /// Combat-gain reward notice: visible only on the CrazyGames publisher build,
        /// only once the per-account offer is qualified server-side, and only in the
        /// lobby (never over gameplay).
        /// </summary>
        public static bool ShouldShowOfferReward(bool isCrazyGamesPublisher, bool offerQualified, bool isInLobby)
        {
            return isCrazyGamesPublisher && offerQualified && isInLobby;
        }

        private static string EscapeJson(string s)
        {
            if (s == null) return "null";
            return "\"" + s
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r") + "\"";
        }
    }
}
