using System;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor
{
    /// <summary>
    /// The nickname over an entity, in its team's colour. Teammates' tags always show; an enemy's shows
    /// for a few seconds after it is hit. The local player has none.
    /// </summary>
    public class Nametag : MonoBehaviour
    {
        public Text label;
        public float enemyTagSecs = 3;

        PlayerEntity pentity;
        float enemyTagUntil = -1;

        public void assignTeam(TeamName team, PlayerEntity entity)
        {
            pentity = entity;
            if (!label) return;
            label.text = entity.player != null ? entity.player.nickname : "";
            label.color = team == TeamName.Blue ? GameData.s.settings.colorTeamBlue : GameData.s.settings.colorTeamRed;
            refresh();
        }

        public void showEnemyTag()
        {
            enemyTagUntil = Time.time + enemyTagSecs;
            refresh();
        }

        void Update()
        {
            refresh();
        }

        void refresh()
        {
            if (!label) return;
            Player p = pentity != null ? pentity.player : null;
            bool show = p != null && !p.isClient && pentity.isAlive && (!p.isEnemy || Time.time < enemyTagUntil);
            if (label.enabled != show) label.enabled = show;
        }
    }
}
