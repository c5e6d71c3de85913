namespace Zalritor.UI.Chat {
    public struct NicknamePolicyResult {
        public bool Accepted;
        /// <summary>The nickname to use: trimmed, padded to three characters as "-x-".</summary>
        public string AdjustedValue;
        /// <summary>What the input field keeps: the raw text cleaned of characters nicknames can't hold.</summary>
        public string CleanedInput;
    }

    /// <summary>The rule for a player-chosen nickname (the lobby's nickname edit), the same cleaning and padding the new-account form applies; a nickname that names a staff member is refused.</summary>
    public static class NicknamePolicy {
        public static NicknamePolicyResult Normalize(string raw) {
            string cleaned = (raw ?? "").CleanNickname();
            string adjusted = cleaned.Trim();
            if (adjusted.Length > 0 && adjusted.Length < 3) adjusted = "-" + adjusted + "-";
            return new NicknamePolicyResult {
                Accepted = adjusted.Length > 0 && !ChatCore.IsPinnedFriendIdentity(null, adjusted),
                AdjustedValue = adjusted,
                CleanedInput = cleaned,
            };
        }
    }
}
