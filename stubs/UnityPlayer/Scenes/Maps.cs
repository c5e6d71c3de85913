// The start: a map scene, one builder for every map of GameData's list, laid out by its MapInfo — a CTF arena
// (two bases with their flags), a Soccar pitch (the ball and two goals) or a race (a track of path points, the
// start and finish). Every map carries the match core, the HUD canvas and the bots.
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zalritor;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void Map(MapInfo map)
        {
            Camera cam = Common();
            cam.transform.position = new Vector3(0, 40, -250);
            Obj("carryFlag-red", cam.transform).SetActive(false);   // the flag a soldier carries, in view
            Obj("carryFlag-blue", cam.transform).SetActive(false);
            Obj<Light>("Sunlight");
            Obj<UnityEngine.EventSystems.EventSystem>("EventSystem");
            Ground(2000);
            Obj<FlagManager>("FlagManager");   // before the GameManager: it listens for OnGameStarted from its Start
            if (map.playMode == PlayMode.Arena && !map.isSoccar) Obj("Water", null, new Vector3(0, -10, 0));   // the sea around the base's island (Game.waterY)
            GameObject managers = Obj("GameManager");
            GameManager gm = map.playMode == PlayMode.Race ? Race(managers) : managers.AddComponent<GameManager>();
            gm.playerPrefab = Prefabs.ChosenPlayer();   // the tank, or the soldier chosen in the garage
            if (map.isSoccar) gm.spawnsParent = Pitch();
            managers.AddComponent<Optimizer>();
            managers.AddComponent<Framerate>();
            // the map's test player, inactive: Game plays it as the client of an offline match (no room server)
            GameObject tester = Object.Instantiate(Prefabs.Player, new Vector3(0, 1, -130), Quaternion.identity);
            tester.SetActive(false);
            Object.FindObjectOfType<Game>().editorTestPlayerObj = tester.GetComponent<Player>();
            World(managers);
            Obj<InputManager>("InputManager");
            Obj<CarManager>("CarManager");
            Obj<BotManager>("BotManager");
            Obj<GameEditor>("GameEditor");   // the QA cheats' target (CheatRegistry) and, in a TEST build, its hotkeys
            Engine.BakeNavMesh(new Bounds(Vector3.zero, new Vector3(2000, 0, 2000)));   // the ground is walkable
            TeamBase(TeamName.Red, new Vector3(0, 0, -150));
            TeamBase(TeamName.Blue, new Vector3(0, 0, 150));
            if (!map.isSoccar && map.playMode == PlayMode.Arena)
            {
                Transform flagSpawns = Obj("FlagSpawns").transform;   // CTF: where FlagManager puts the flags (the room's flagPosNum_red/blue)
                foreach (Vector3 at in new[] { new Vector3(-80, 0, -110), new Vector3(80, 0, -110), new Vector3(-80, 0, 110), new Vector3(80, 0, 110) })
                    Obj("FlagSpawn", flagSpawns, at);
            }
            if (!map.isSoccar) gm.spawnsParent = Obj("Spawns").transform;   // where a car comes back to life: the nearest point far enough from its wreck
            for (int i = 0; i < 8 && !map.isSoccar; i++)
                Obj("spawn" + i, gm.spawnsParent, Quaternion.Euler(0, i * 45, 0) * new Vector3(0, 1, 120)).transform.LookAt(Vector3.up);
            if (map.playMode == PlayMode.Arena && !map.isSoccar)
                foreach (float z in new[] { -130f, 130f }) Jeep(new Vector3(4 * Mathf.Sign(z), 1, z));
            CanvasGame hud = Obj<CanvasGame>("CanvasGame");
            hud.gameObject.AddComponent<Canvas>();
            hud.chooseTeamPanel = Obj("Panel_ChooseTeam", hud.transform);
            foreach (string team in new[] { "red", "blue" })   // the panel's buttons, wired as in the inspector
                Obj<Button>("Button_" + team, hud.chooseTeamPanel.transform).onClick.AddListener(() => hud.chooseTeam(team));
            hud.chooseTeamPanel.SetActive(false);   // showChooseTeam shows it to the first player of a room
            hud.carDash = Blank(Obj<CarDash>("CarDash", hud.transform)).gameObject;
            Blank(Obj<Radar>("Radar", hud.transform));
            mgChat chat = Obj<mgChat>("Chat", hud.transform);
            chat.scrollRect = Obj<ScrollRect>("Scroll", chat.transform);
            chat.scrollRect.verticalScrollbar = Obj<Scrollbar>("Scrollbar", chat.scrollRect.transform);
            Blank(chat);
            Admin admin = Blank(Obj<Admin>("Admin", hud.transform));
            Nest(admin.consolePanel, admin.consoleText);
            admin.consolePanel.SetActive(false);   // "/console" shows it
            Blank(Obj<ResultsScreen>("ResultsScreen", hud.transform)).gameObject.SetActive(false);
            Blank(hud);
            GameObject pause = Obj("PauseMenu", hud.transform);   // Esc: continue, switch team, quit the match, graphics, report
            Blank(pause.AddComponent<ReportPanel>());
            Blank(pause.AddComponent<PauseMenuPanel>());
            GraphicsPanel graphics = Blank(pause.GetComponent<GraphicsPanel>());
            foreach (string toggle in new[] { "Shadows", "Trees", "Details", "Reflections", "HD Water", "Ripples", "VSync" })
                Obj<Text>("Val", Obj<Button>(toggle, graphics.toggleBtnsContainer).transform);
            foreach (var (name, value, max) in new[] { (GraphicsPanel.sliderName_SteerSensitivity, 1f, 2f), (GraphicsPanel.sliderName_MaxFramerate, 1f, 1f) })
            {
                Slider slider = Obj<Slider>(name, graphics.slidersContainer);
                (slider.maxValue, slider.value) = (max, value);
                Obj<Text>("Val", slider.transform);
            }
            ReportPanel report = pause.GetComponent<ReportPanel>();
            PauseMenuPanel menu = pause.GetComponent<PauseMenuPanel>();   // the menu starts hidden; Esc shows its panels
            Nest(menu.btnsPanel, menu.btnContinue, menu.btnRestart, menu.btnGraphics, menu.btnSwitchTeam, menu.btnSelfDestruct, menu.btnSteeringInvert, menu.btnLobby, menu.btnReport);
            Nest(menu.playerInfoPanel, menu.slider_XP, menu.tLevel, menu.tNeed, menu.tXP);
            Nest(report.panel, report.selectPlayerPanel, report.confirmPanel, report.btnsContainer, report.btnCancel);
            Nest(graphics.panel, graphics.btnContinue, graphics.toggleBtnsContainer, graphics.slidersContainer);
            foreach (GameObject hidden in new[] { menu.btnsPanel, menu.playerInfoPanel, report.panel, graphics.panel }) hidden.SetActive(false);
            (report.reportPlayerBtnPrefab, report.confirmPlayerBtnPrefab) = (Prefabs.ReportPlayerBtn, Prefabs.ConfirmPlayerBtn);
            foreach (Button b in pause.GetComponentsInChildren<Button>(true)) b.gameObject.AddComponent<ButtonHover>();
            Obj<HackOffSpeed>("SpeedHackDetector");   // the detector's event (the Anti-Cheat Toolkit, not here) calls OnSpeedHackDetected
        }

        /// <summary>The race: GameManagerRace with its start and finish (placed at the first path point), the stoplight with
        /// its flag girl, and the track — a loop of path points (Paths clears its list when it awakes, so the points go in
        /// once the scene has loaded).</summary>
        private static GameManagerRace Race(GameObject managers)
        {
            GameManagerRace race = managers.AddComponent<GameManagerRace>();
            race.raceStartObj = Prefabs.RaceStart;
            race.raceFinishObj = Prefabs.RaceFinish;
            race.stoplight = Obj<Stoplight>("Stoplight");
            race.stoplight.FlagGirl = Obj("FlagGirl", race.stoplight.transform);
            race.stoplight.FlagGirl.AddComponent<Animation>();
            race.stoplight.redLight = Obj<Light>("RedLight", race.stoplight.transform);   // the lamps it lights in turn
            race.stoplight.yellowLight = Obj<Light>("YellowLight", race.stoplight.transform);
            race.stoplight.greenLight = Obj<Light>("GreenLight", race.stoplight.transform);
            Blank(race.stoplight);
            Obj<Paths>("Paths");
            UnityAction<Scene, LoadSceneMode> track = null;
            track = (scene, mode) =>
            {
                SceneManager.sceneLoaded -= track;
                for (int i = 0; i < 12; i++)   // a ring of 100 m radius from the red base's spawn (the start), each point facing along the track
                {
                    float a = i * 30 * Mathf.Deg2Rad;
                    Paths.s.addPoint(new Vector3(100 - 100 * Mathf.Cos(a), 0, -130 + 100 * Mathf.Sin(a)), Quaternion.Euler(0, i * 30, 0));
                }
            };
            SceneManager.sceneLoaded += track;
            return race;
        }

        /// <summary>Soccar: the ball in the middle, a goal trigger at each end (SoccarBall.goalZ) and the kick-off spots.</summary>
        private static Transform Pitch()
        {
            SoccarBall ball = Obj<SoccarBall>("SoccarBall");
            ball.transform.position = new Vector3(0, 3, 0);
            ball.gameObject.AddComponent<SphereCollider>().radius = 3;
            ball.gameObject.AddComponent<Rigidbody>();
            ball.gameObject.AddComponent<AudioSource>();
            ball.explodePrefabs = new[] { Prefabs.Explosion };
            ball.bounceSounds = new[] { new AudioClip { name = "bounce" } };
            foreach (var (team, z) in new[] { ("red", -ball.goalZ), ("blue", ball.goalZ) })
            {
                var goal = Obj<BoxCollider>("Goal-" + team, null, new Vector3(0, 5, z));
                goal.isTrigger = true;
                goal.size = new Vector3(40, 10, 4);
                Look("Net", goal.transform).gameObject.AddComponent<GoalMaterialChange>().goalMat = new Material((Shader)null) { name = "GoalFlash", color = new Color(1, 0.9f, 0.2f) };
            }
            Transform spawns = Obj("Spawns").transform;
            Obj("spawnPos_red", spawns, new Vector3(0, 1, -ball.goalZ / 2));
            Obj("spawnPos_blue", spawns, new Vector3(0, 1, ball.goalZ / 2)).transform.rotation = Quaternion.Euler(0, 180, 0);
            return spawns;
        }

        /// <summary>A free car with a gun beside a base's spawn (CarManager's pick-up): a soldier gets in and drives it.</summary>
        private static mgCar Jeep(Vector3 pos)
        {
            GameObject go = Obj("Jeep" + pos.z, null, pos);
            go.AddComponent<Rigidbody>().mass = 1200;
            go.AddComponent<BoxCollider>().size = new Vector3(2.5f, 1.5f, 4);
            mgCar jeep = go.AddComponent<mgCar>();
            jeep.isPickUp = jeep.isVehicle = true;
            go.AddComponent<NetCar>();
            go.AddComponent<CarCam>();
            Prefabs.Wheels(go);
            mgGun gun = Obj<mgGun>("Gun", go.transform, new Vector3(0, 1.2f, 0));   // its mounted gun
            gun.firePoint = Obj("GunTip", gun.transform, new Vector3(0, 0, 1.5f)).transform;
            gun.weaponLauncher = gun.gameObject.AddComponent<WeaponLauncher>();
            gun.weaponLauncher.projectilePrefab = Prefabs.Projectile;
            return jeep;
        }

        /// <summary>A team's base: its spawn point, its flag on a trigger named flag-&lt;team&gt;, the base trigger where an
        /// enemy flag is captured, and the fireworks of a capture.</summary>
        private static Base TeamBase(TeamName team, Vector3 pos)
        {
            string t = team.ToString().ToLower();
            GameObject go = Obj("Base-" + t, null, pos);
            go.transform.rotation = Quaternion.LookRotation(-pos.normalized);
            Base b = go.AddComponent<Base>();
            b.teamName = team;
            Obj("spawnTF", go.transform, new Vector3(0, 1, 20));
            var trig = Obj<BoxCollider>("baseTrig-" + t, go.transform);
            trig.isTrigger = true;
            trig.size = new Vector3(20, 10, 20);
            Obj("Fireworks", go.transform).SetActive(false);

            var flagCol = Obj<BoxCollider>("flag-" + t, go.transform);
            flagCol.isTrigger = true;
            flagCol.size = new Vector3(3, 6, 3);
            Obj("Trail", flagCol.transform);
            Flag flag = Blank(flagCol.gameObject.AddComponent<Flag>());
            flag.teamName = team;
            typeof(Flag).GetField("clothRenderer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(flag, Look("Cloth", flag.transform));
            return b;
        }
    }
}
