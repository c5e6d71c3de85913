// The start: a map scene, one builder for every map of GameData's list, laid out by its MapInfo — a CTF arena
// (two bases with their flags), a Soccar pitch (the ball and two goals) or a race (a track of path points, the
// start and finish). Every map carries the match core, the HUD canvas and the bots.
using UnityEngine;
using Zalritor;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void Map(MapInfo map)
        {
            Common();
            Ground(2000);
            GameObject managers = Obj("GameManager");
            GameManager gm = map.playMode == PlayMode.Race ? managers.AddComponent<GameManagerRace>() : managers.AddComponent<GameManager>();
            gm.playerPrefab = Prefabs.Player;
            Obj<BotManager>("BotManager");
            Blank(Obj<CanvasGame>("CanvasGame"));
        }
    }
}
