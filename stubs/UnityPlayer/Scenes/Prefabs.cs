// The start: the project's prefabs (asset objects outside every scene; their clones run): the player (a tank:
// the network player and its entity on one object, with its gun), the projectile. Each is registered in Resources
// under its name, where the network providers find a prefab by name; the player's tank is also the garage's car
// (Resources "Cars"). The lobby's rows (a chat message, a room, a leader) are the legacy lobby's prefabs.
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Zalritor;

namespace TankOff.UnityPlayer
{
    public static class Prefabs
    {
        public static GameObject Player { get; private set; }
        public static GameObject Projectile { get; private set; }
        public static GameObject Explosion { get; private set; }
        public static GameObject RaceStart { get; private set; }
        public static GameObject RaceFinish { get; private set; }
        public static GameObject MsgBtn { get; private set; }
        public static GameObject RoomBtn { get; private set; }
        public static GameObject LeaderBtn { get; private set; }

        public static void Register()
        {
            Explosion = Engine.CreatePrefab("Explosion");
            RaceStart = Engine.CreatePrefab("RaceStart");
            RaceFinish = Engine.CreatePrefab("RaceFinish");   // the finish line: a trigger, its fireworks the children FinishBox lights
            var line = Scenes.Obj<BoxCollider>("FinishLine", RaceFinish.transform);
            line.isTrigger = true;
            line.size = new Vector3(40, 10, 4);
            line.gameObject.AddComponent<FinishBox>();
            Scenes.Obj("Fireworks", line.transform).SetActive(false);

            Projectile = Engine.CreatePrefab("Projectile");
            Projectile.AddComponent<SphereCollider>().radius = 0.3f;
            Projectile.AddComponent<Rigidbody>().useGravity = false;
            Projectile.AddComponent<mgProjectile>();
            Engine.RegisterResource(Projectile.name, Projectile);

            Player = Engine.CreatePrefab("Player");
            PhotonView view = Player.AddComponent<PhotonView>();
            Player.AddComponent<Zalritor.Player>();
            mgNetPlayer net = Player.AddComponent<mgNetPlayer>();
            typeof(PhotonView).GetField("_observed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, new MonoBehaviour[] { net });
            Player.AddComponent<Rigidbody>();
            Player.AddComponent<BoxCollider>().size = new Vector3(3, 2, 5);
            mgCar car = Player.AddComponent<mgCar>();
            foreach (string team in new[] { "blue", "red" })   // the team colours
                typeof(PlayerEntity).GetField(team + "Mat", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(car, new Material((Shader)null) { name = team });
            typeof(PlayerEntity).GetField("colorRenderers", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(car, new[] { Scenes.Look("Body", Player.transform) });
            Player.AddComponent<CarCam>();
            Player.AddComponent<NetCar>();

            GameObject turret = Scenes.Obj("Turret", Player.transform, new Vector3(0, 1.5f, 0));
            mgGun gun = turret.AddComponent<mgGun>();
            gun.firePoint = Scenes.Obj("GunTip", turret.transform, new Vector3(0, 0, 3)).transform;
            gun.weaponLauncher = turret.AddComponent<WeaponLauncher>();
            gun.weaponLauncher.projectilePrefab = Projectile;
            Engine.RegisterResource(Player.name, Player);
            Engine.RegisterResource("Cars/Tank", Player);

            // The lobby's rows: a chat message (SuperChat), a room and a leader (LegacyLobbyView), with the children they look up.
            MsgBtn = Engine.CreatePrefab("MsgBtn");
            MsgBtn.AddComponent<UnityEngine.UI.Image>();
            MsgBtn.AddComponent<UnityEngine.UI.Button>();
            Scenes.Blank(MsgBtn.AddComponent<MsgBtn>());
            RoomBtn = Row("RoomBtn", "Text_Room", "Text_Players", "Text_Map", "Text_Mode");
            RoomBtn.AddComponent<UnityEngine.UI.Image>();
            RoomBtn.AddComponent<UnityEngine.UI.Button>();
            LeaderBtn = Row("LeaderBtn", "Text_Rank", "Text_Name", "Text_XP", "Text_Level");
            Scenes.Obj<UnityEngine.UI.Image>("Image_Flag", LeaderBtn.transform);
        }

        private static GameObject Row(string name, params string[] texts)
        {
            GameObject row = Engine.CreatePrefab(name);
            foreach (string text in texts) Scenes.Obj<UnityEngine.UI.Text>(text, row.transform);
            return row;
        }
    }
}
