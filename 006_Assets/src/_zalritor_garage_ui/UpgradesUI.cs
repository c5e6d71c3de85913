using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// The garage's upgrades: buys or sells one level of an upgrade (0-based index; phpLogin numbers them from 1)
    /// on the chosen car. Levels are phpLogin's upgrade prefs; bucks left are what the levels have not spent, so
    /// buying needs the bucks and selling gives the level's cost back.
    /// </summary>
    public class UpgradesUI : MonoBehaviour
    {
        public static UpgradesUI s;

        void Awake()
        {
            s = this;
        }

        public void BuyUpgrade(int index)
        {
            int upgradeNum = index + 1;
            if (upgradeNum < 1 || upgradeNum > Game.totalUpgrades) return;
            int level = phpLogin.getUpgradePref(Game.chosenCarNum, upgradeNum);
            if (level >= GameData.s.settings.maxUpgradeLevelPerStat || phpLogin.curMotorBucks < Game.costForUpgrade(level)) return;
            SetLevel(upgradeNum, level + 1);
        }

        public void SellUpgrade(int index)
        {
            int upgradeNum = index + 1;
            if (upgradeNum < 1 || upgradeNum > Game.totalUpgrades) return;
            int level = phpLogin.getUpgradePref(Game.chosenCarNum, upgradeNum);
            if (level <= 0) return;
            SetLevel(upgradeNum, level - 1);
        }

        static void SetLevel(int upgradeNum, int level)
        {
            PlayerPrefs.SetInt(phpLogin.formLogin + "." + Game.chosenCarNum + "." + upgradeNum, level);
            phpLogin.updateXPstats();
        }
    }
}
