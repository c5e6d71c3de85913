/*
 * Runs a raw nickname through NicknamePolicy. When it is accepted, the adjusted name is stored in
 * phpLogin.formNickname and in PlayerPrefs under "nickname"; a rejected result is returned
 * unchanged.
 */
using UnityEngine;
using Zalritor.UI.Chat;

namespace Zalritor {
    public static class PlayerNicknameService {
        public static NicknamePolicyResult Apply(string raw) {
            NicknamePolicyResult policyResult = NicknamePolicy.Normalize(raw);
            if (!policyResult.Accepted) {
                return policyResult;
            }

            phpLogin.formNickname = policyResult.AdjustedValue;
            PlayerPrefs.SetString("nickname", policyResult.AdjustedValue);
            return policyResult;
        }
    }
}
