// The start: the project's prefabs (asset objects outside every scene; their clones run): the player (a tank:
// the network player and its entity on one object, with its gun), the projectile. Each is registered in Resources
// under its name, where the network providers find a prefab by name; the player's tank is also the garage's car
// (Resources "Cars"). The lobby's rows (a chat message, a room, a leader) are the legacy lobby's prefabs.
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Zalritor;

namespace TankOff.UnityPlayer
{
    public static class Prefabs
    {
        public static GameObject Player { get; private set; }
        public static GameObject Projectile { get; private set; }
        /// <summary>The player on foot: the garage's second choice.</summary>
        public static GameObject Soldier { get; private set; }
        public static GameObject Explosion { get; private set; }
        public static GameObject SkidChunk { get; private set; }
        public static GameObject RaceStart { get; private set; }
        public static GameObject RaceFinish { get; private set; }
        public static GameObject MsgBtn { get; private set; }
        public static GameObject RoomBtn { get; private set; }
        public static GameObject LeaderBtn { get; private set; }
        /// <summary>The report panel's rows: a player to report (with its block and, for moderators, analyze buttons), and the confirm step.</summary>
        public static Button ReportPlayerBtn { get; private set; }
        public static Button ConfirmPlayerBtn { get; private set; }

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

            SkidChunk = Engine.CreatePrefab("SkidChunk");   // a clod of dirt DebriManager throws
            SkidChunk.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            SkidChunk.AddComponent<Rigidbody>();

            Projectile = Engine.CreatePrefab("Projectile");
            Projectile.tag = "projectile";
            Projectile.AddComponent<SphereCollider>().radius = 0.3f;
            Projectile.AddComponent<Rigidbody>().useGravity = false;
            Projectile.AddComponent<mgProjectile>();
            Engine.RegisterResource(Projectile.name, Projectile);

            Player = Engine.CreatePrefab("Player");
            Player.layer = 9;   // the project's "Player" layer (Assets names it)
            PhotonView view = Player.AddComponent<PhotonView>();
            Player.AddComponent<Zalritor.Player>();
            mgNetPlayer net = Player.AddComponent<mgNetPlayer>();
            typeof(PhotonView).GetField("_observed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, new MonoBehaviour[] { net });
            Player.AddComponent<Rigidbody>().mass = 1500;
            Player.AddComponent<BoxCollider>().size = new Vector3(3, 2, 5);
            mgCar car = Player.AddComponent<mgCar>();
            car.isVehicle = true;
            TeamMaterials(car);
            typeof(PlayerEntity).GetField("colorRenderers", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(car, new[] { Scenes.Look("Body", Player.transform) });
            Player.AddComponent<CarCam>();
            Player.AddComponent<NetCar>();
            mgTank tank = Player.AddComponent<mgTank>();   // the tank's drive model: keys, jump, turbo, water, steering, traction
            tank.isTank = true;
            tank.jumpForce = 0.1f;   // a hop of a few metres (the inspector's value; 1 throws the tank 300 m up)
            Wheels(Player);
            Skids(Player);
            tank.wakeSeg = Engine.CreatePrefab("WakeSeg");   // the wake a tank leaves on the water
            tank.wakeSeg.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Foam" };
            tank.wakeSeg.AddComponent<WakeSeg>();

            // The gun: mgGun, its GunTurret and launcher beside the turret's meshes (Turret/Shaft/GunTip), which the
            // turret turns toward the aim and recoils; the shells leave from the gun tip.
            GameObject gunObj = Scenes.Obj("Gun", Player.transform, new Vector3(0, 1.5f, 0));
            mgGun gun = gunObj.AddComponent<mgGun>();
            gunObj.AddComponent<GunTurret>().aimDummyTF = Scenes.Obj("AimDummy", gunObj.transform).transform;
            Transform shaft = Scenes.Obj("Shaft", Scenes.Obj("Turret", Player.transform, new Vector3(0, 1.5f, 0)).transform, new Vector3(0, 0.3f, 0.5f)).transform;
            gun.firePoint = Scenes.Obj("GunTip", shaft, new Vector3(0, 0, 3)).transform;
            gun.weaponLauncher = gunObj.AddComponent<WeaponLauncher>();
            gun.weaponLauncher.projectilePrefab = Projectile;
            SkinnedMeshRenderer crew = Scenes.Obj<SkinnedMeshRenderer>("Crew", Player.transform);   // in the hatch, in team colours
            crew.sharedMaterial = new Material((Shader)null) { name = "Crew" };
            crew.gameObject.AddComponent<SkinnedColor>().colorTextures = new Texture[] { new Texture2D { name = "crew-blue" }, new Texture2D { name = "crew-red" } };
            Scenes.Obj<SphereCollider>("NetSphere", Player.transform).isTrigger = true;   // what a lake feels of the tank
            Player.AddComponent<HackOff>();   // the speed check, reports, moderators' analyses
            Engine.RegisterResource(Player.name, Player);

            ReportPlayerBtn = Btn("ReportPlayerBtn");
            Btn("BtnBlock", ReportPlayerBtn.transform).gameObject.AddComponent<BlockChatBtn>();
            Btn("BtnAnalyze", ReportPlayerBtn.transform).gameObject.AddComponent<AnalyzePlayerBtn>();
            ConfirmPlayerBtn = Btn("ConfirmPlayerBtn");
            Engine.RegisterResource("Cars/Tank", Player);
            RegisterSoldier();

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

        /// <summary>A button with its label (a prefab of its own, or a child of <paramref name="parent"/>).</summary>
        private static Button Btn(string name, Transform parent = null)
        {
            Button b = (parent ? Scenes.Obj(name, parent) : Engine.CreatePrefab(name)).AddComponent<Button>();
            Scenes.Obj<Text>("Text", b.transform);
            return b;
        }

        /// <summary>The network player prefab of the vehicle chosen in the garage (the tank when the choice isn't one).</summary>
        public static GameObject ChosenPlayer()
        {
            GameObject[] cars = GameData.s.settings.carPrefabs;
            GameObject chosen = Game.chosenCarNum > 0 && Game.chosenCarNum <= cars.Length ? cars[Game.chosenCarNum - 1] : null;
            return chosen != null && chosen.GetComponent<Zalritor.Player>() != null ? chosen : Player;
        }

        /// <summary>The soldier: a network player on foot (mgSoldier with its controller, mouse look and bot navigation), its
        /// camera holder with the first-person, jump, crouch and third-person points, a rifle in each of its gunventories
        /// (its own view's and the others'), the gun that fires it, and the ragdoll it leaves when it dies.</summary>
        private static void RegisterSoldier()
        {
            GameObject rifle = Engine.CreatePrefab("Rifle");
            var arms = rifle.AddComponent<ArmControllerScript>();
            arms.projectile = Projectile.GetComponent<mgProjectile>();
            arms.firePoint = Scenes.Obj("Muzzle", rifle.transform, new Vector3(0, 0, 0.8f)).transform;
            arms.muzzleFlash = Scenes.Obj("MuzzleFlash", arms.firePoint);

            GameObject ragdoll = Engine.CreatePrefab("Ragdoll");
            ragdoll.AddComponent<RigAssembly>().joints = new[] { Scenes.Obj<Rigidbody>("Pelvis", ragdoll.transform).transform };
            Scenes.Obj<SkinnedMeshRenderer>("Body", ragdoll.transform).sharedMaterial = new Material((Shader)null) { name = "Soldier" };
            ragdoll.GetComponentInChildren<SkinnedMeshRenderer>().gameObject.AddComponent<SkinnedColor>().colorTextures =
                new Texture[] { new Texture2D { name = "blue" }, new Texture2D { name = "red" } };

            Soldier = Engine.CreatePrefab("Soldier");
            PhotonView view = Soldier.AddComponent<PhotonView>();
            Soldier.AddComponent<Zalritor.Player>();
            typeof(PhotonView).GetField("_observed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, new MonoBehaviour[] { Soldier.AddComponent<mgNetPlayer>() });
            Soldier.AddComponent<Rigidbody>().mass = 80;
            var body = Soldier.AddComponent<CapsuleCollider>();
            body.height = 1.8f;
            body.center = new Vector3(0, 0.9f, 0);
            Soldier.AddComponent<RigAssembly>().joints = new[] { Soldier.transform };
            Soldier.AddComponent<SoldierController>().bodyCol = body;
            Soldier.AddComponent<NavMeshController>();
            Soldier.AddComponent<UnityEngine.AI.NavMeshAgent>();
            Soldier.AddComponent<CarCam>();
            mgSoldier soldier = Soldier.AddComponent<mgSoldier>();
            soldier.ignoreBulletForce = true;   // hits push its ragdoll, not the standing body
            soldier.useParachuteSpawn = false;   // back on the ground at the best spawn point
            soldier.ragdollPrefab = ragdoll;
            TeamMaterials(soldier);
            Soldier.AddComponent<mgPlayer3rdPersonMouseLook>();
            soldier.camHolderTF = Scenes.Obj("CamHolder", Soldier.transform, new Vector3(0, 1.6f, 0)).transform;
            soldier.camPosNearTF = Scenes.Obj("CamNear", soldier.camHolderTF).transform;
            soldier.camPosFarTF = Scenes.Obj("CamFar", soldier.camHolderTF, new Vector3(0.5f, 0.4f, -4)).transform;
            soldier.camJumpPosTF = Scenes.Obj("CamJump", Soldier.transform, new Vector3(0, 1.8f, 0)).transform;
            soldier.camCrouchPosTF = Scenes.Obj("CamCrouch", Soldier.transform, new Vector3(0, 1f, 0)).transform;
            soldier.gunContainer = Soldier.AddComponent<GunventoryContainer>();
            soldier.gunContainer.guns = new[] { rifle };
            foreach (var (field, parent) in new[] { ("gunventoryClient", soldier.camHolderTF), ("gunventoryNet", Soldier.transform) })
                typeof(mgSoldier).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(soldier, Scenes.Obj<Gunventory>(field, parent));
            mgGun gun = Scenes.Obj<mgGun>("Gun", Soldier.transform, new Vector3(0, 1.4f, 0.4f));
            gun.weaponLauncher = gun.gameObject.AddComponent<WeaponLauncher>();
            gun.weaponLauncher.projectilePrefab = Projectile;
            gun.weaponLauncher.AmmoMax = gun.weaponLauncher.cAmmo = 30;
            soldier.offWhileDrivingComps = new MonoBehaviour[] { gun };   // the car's gun fires while it drives
            Engine.RegisterResource(Soldier.name, Soldier);
            Engine.RegisterResource("Cars/Soldier", Soldier);
        }

        /// <summary>The team colours a player's entity takes (PlayerEntity's blueMat and redMat).</summary>
        private static void TeamMaterials(PlayerEntity entity)
        {
            foreach (string team in new[] { "blue", "red" })
                typeof(PlayerEntity).GetField(team + "Mat", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(entity, new Material((Shader)null) { name = team });
        }

        /// <summary>Each wheel's skid effects: on a slide, tyre smoke, the skid sound and a skid trail left on the ground
        /// (Skidmarks, WheelEffects); dust off the dirt (Skidsmoke reading the wheel's SuperWheel).</summary>
        private static void Skids(GameObject vehicle)
        {
            Scenes.Obj<ParticleSystem>("TyreSmoke", vehicle.transform);
            GameObject dust = Engine.CreatePrefab("Dust"), trail = Engine.CreatePrefab("SkidTrail");
            dust.AddComponent<ParticleSystem>();
            foreach (WheelCollider wheel in vehicle.GetComponentsInChildren<WheelCollider>(true))
            {
                wheel.gameObject.AddComponent<AudioSource>();
                wheel.gameObject.AddComponent<WheelEffects>().skidTrailPrefab = trail.transform;
                typeof(Skidmarks).GetField("m_SlipLimit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(wheel.gameObject.AddComponent<Skidmarks>(), 0.3f);
                wheel.gameObject.AddComponent<SuperWheel>();
                wheel.gameObject.AddComponent<Skidsmoke>().smokePrefab = dust;
            }
        }

        /// <summary>Four wheel colliders driven by an OffroadCarController: they hold the vehicle up on their springs
        /// and turn its engine throttle into motion.</summary>
        public static OffroadCarController Wheels(GameObject vehicle)
        {
            var drive = vehicle.AddComponent<OffroadCarController>();
            drive.Wheels = new Offroad_Wheel[4];
            for (int i = 0; i < 4; i++)
            {
                var wheel = Scenes.Obj("Wheel" + i, vehicle.transform, new Vector3(i % 2 == 0 ? -1.3f : 1.3f, 0.5f, i < 2 ? 1.8f : -1.8f));
                drive.Wheels[i] = new Offroad_Wheel { wheelCollider = wheel.AddComponent<WheelCollider>(), Steering = i < 2 };
            }
            return drive;
        }
    }
}
