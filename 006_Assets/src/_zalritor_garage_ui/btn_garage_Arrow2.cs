using System.Collections.Generic;
using Zalritor.QA;
using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// The garage's car choice: cycles Game.chosenCarNum (1..number of car prefabs) and tells whether the chosen
    /// car is locked, by the garage rules the overlay shows (GarageTankRows: level, rank and demo locks).
    /// </summary>
    public static class btn_garage_Arrow2
    {
        /// <summary>True while the chosen car may not be driven (GO refuses it).</summary>
        public static bool curChoiceLocked
        {
            get
            {
                int total = CarCount(), row = Game.chosenCarNum - 1;
                return row >= 0 && row < total && Rows(total)[row].Locked;
            }
        }

        /// <summary>Brings the choice inside the garage's cars (none chosen yet, or a number from elsewhere).</summary>
        public static void EnsureInit()
        {
            int total = CarCount();
            if (total > 0 && (Game.chosenCarNum < 1 || Game.chosenCarNum > total))
                Choose(Mathf.Clamp(Game.chosenCarNum, 1, total));
        }

        /// <summary>The next (dir 1) or previous (dir -1) car, wrapping around.</summary>
        public static void CycleCar(int dir, AudioClip clickSnd = null)
        {
            int total = CarCount();
            if (total == 0) return;
            if (clickSnd != null && Camera.main)
                AudioSource.PlayClipAtPoint(clickSnd, Camera.main.transform.position);
            Choose(((Game.chosenCarNum - 1 + dir) % total + total) % total + 1);
        }

        static void Choose(int carNum)
        {
            if (Game.s != null) Game.s.setChosenCarNum(carNum);
            else Game.chosenCarNum = carNum;
        }

        static int CarCount()
        {
            var settings = GameData.s != null ? GameData.s.settings : null;
            return settings != null && settings.carPrefabs != null ? settings.carPrefabs.Length : 0;
        }

        static List<GarageTankRows.Row> Rows(int total)
        {
            var settings = GameData.s.settings;
            return GarageTankRows.Build(total, settings.reqLevelCars, settings.reqRankCars, settings.demoUnlockVehicleLevelLimit,
                Game.curRank, Game.curPlayerLevel, Game.login, Game.chosenCarNum - 1, false);
        }
    }
}
