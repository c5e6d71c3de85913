// The start: the project's prefabs (asset objects outside every scene; their clones run): the player, the
// projectile, the cars. Each is registered in Resources under its name, where the network providers find a
// prefab by name.
using UnityEngine;
using UnityEngine.StandIn;
using Zalritor;

namespace TankOff.UnityPlayer
{
    public static class Prefabs
    {
        public static GameObject Player { get; private set; }

        public static void Register()
        {
            Player = Engine.CreatePrefab("Player");
            Player.AddComponent<PhotonView>();
            Player.AddComponent<Zalritor.Player>();
            Engine.RegisterResource(Player.name, Player);
        }
    }
}
