using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor
{
    /// <summary>
    /// The game's settings (shipped with the code) and the player's lobby choices. One instance lives
    /// for the whole run (DontDestroyOnLoad): the choices made in the lobby are read in the map scene.
    /// </summary>
    public class GameData : MonoBehaviour
    {
        /// <summary>
        /// The one live instance. The first Awake sets it, and any later copy destroys itself.
        /// </summary>
        public static GameData s;

        [Serializable]
        public class Settings
        {
            [Header("Title and backend")]
            public string title = "TankOff";
            public string displayTitle = "TankOff";
            public string host = "http://127.0.0.1:8080";   // the PHP API: phpPath = host/phpRoot(or "g")/title/phpFolder/
            public string phpRoot = "";
            public string phpFolder = "";
            public string pcVersion = "102";   // this build's number, compared with the newest by the version gate
            public string aesKeyHex = "546a82e98a02b3be52e30499e87072b7b07cf8aaa56ca423d0184f6cea0e343c";   // development key/IV of the version gate
            public string aesIvHex = "54616e6b4f66662d6465762d69762121";
            public string[] allowedDomains = { "127.0.0.1", "localhost" };
            public Publisher targetPublisher = Publisher.None;
            public string sponsor = "";

            [Header("Maps and vehicles")]
            public MapInfo[] maps;   // empty: Military Base, Bayou (soccar) and Desert (race), created in Awake
            public GameObject[] carPrefabs;   // empty: the prefabs registered under Resources "Cars", in order
            public int[] reqLevelCars = new int[0];
            public int[] reqRankCars = new int[0];
            public int demoUnlockVehicleLevelLimit = 0;
            public bool hasGarage = true;
            /// <summary>
            /// Reads the static instance's current map rather than this Settings object's, so it is
            /// false until a GameData has woken and while no map is known.
            /// </summary>
            public bool isSoccarGame => s != null && s.curMapInfo != null && s.curMapInfo.isSoccar;   // the map's mode
            public int maxPlayersPerRoom = 12;
            public int nicknameMaxChars = 16;
            public float worldScaleCoef = 1;

            [Header("Timers (seconds)")]
            public float totalTimePerRound = 300;
            public float editorTimePerRound = 120;
            public float waitBetweenRounds = 10;
            public float totalTimeRaceCountdown = 20;
            public float respawnDelay = 4;
            public float spawnProtectionSecs = 3;

            [Header("XP and bucks")]
            public float calcLevelDivider = 50;   // level = floor(sqrt(xp) / calcLevelDivider)
            public float earnXPcoef = 1;
            public float flagWinBonusCoef = 500;
            public float distBetweenBasesFlagWinBonusCoef = 0.002f;   // per metre between the bases
            public float xpEarnedForGoal = 300;
            public int startCash = 1000;
            public int bucksPerLevel = 100;
            public int maxUpgradeLevelPerStat = 5;
            public float speedUpgradeInfluence = 0.05f;
            public float armorUpgradeInfluence = 0.1f;
            public float armorRechargeUpgradeInfluence = 0.5f;
            public float turboInfluence = 1;
            public float turboRechargeInfluence = 1;
            public float rechargeGunUpgradeInfluence = 5;   // percent per level

            [Header("Teams")]
            public Color colorTeamBlue = new Color(0.25f, 0.45f, 1f);
            public Color colorTeamRed = new Color(1f, 0.3f, 0.3f);

            [Header("Spawning, display, network")]
            public float carMinRespawnDist = 100;
            public float soldierMinRespawnDist = 30;
            public float soldierRespawnArea = 50;
            public float warpPosToCam = 0;
            public bool useCanvasHealthPanels = false;
            public float teleportPosThreshold = 20;
            public bool invertBackwardsSteering = false;
            /// <summary>
            /// ~0 sets every bit, so bullets hit all layers.
            /// </summary>
            public int bulletLayerMask = ~0;
            /// <summary>
            /// Only bit 9 is cleared; every other layer still blocks.
            /// </summary>
            public int lineOfSightMask = ~(1 << 9);   // the world blocks a bot's sight, the tanks (layer "Player") don't
        }

        [Serializable]
        public class Choices
        {
            public MapInfo chosenMap;
            public bool isHost;
            public int chosenRoomMinLevel;
            public int chosenRoomMaxLevel = -1;   // -1: no maximum
            public bool chosePrivateRoom;
        }

        public Settings settings = new Settings();
        public Choices choices = new Choices();
        public string chosenRoomName = "";

        /// <summary>The map being played (the active scene's), else the one chosen in the lobby.</summary>
        public MapInfo curMapInfo
        {
            get
            {
                // The active scene's name is checked first, so in a map scene that map wins over
                // the lobby choice. In the lobby the chosen map is used, then the first listed
                // map. The result is null only when no maps are listed.
                MapInfo map = getMapInfo(SceneManager.GetActiveScene().name);
                if (map != null) return map;
                if (choices.chosenMap != null) return choices.chosenMap;
                return settings.maps.Length > 0 ? settings.maps[0] : null;
            }
        }

        void Awake()
        {
            // A scene that holds its own GameData makes a second copy when it loads. The copy
            // removes its whole GameObject, so the first instance keeps the lobby choices.
            if (s != null && s != this)
            {
                Destroy(gameObject);
                return;
            }
            s = this;
            DontDestroyOnLoad(gameObject);
            // The fallbacks run only on the surviving instance, after the duplicate check.
            if (settings.carPrefabs == null || settings.carPrefabs.Length == 0)
                settings.carPrefabs = Resources.LoadAll<GameObject>("Cars");
            if (settings.maps == null || settings.maps.Length == 0)
                settings.maps = DefaultMaps();
        }

        /// <summary>The maps when the asset names none: Military Base, Bayou (soccar) and Desert (race).</summary>
        public static MapInfo[] DefaultMaps() => new[] { Map("Military Base"), Map("Bayou", soccar: true), Map("Desert", PlayMode.Race) };

        static MapInfo Map(string mapName, PlayMode playMode = PlayMode.Arena, bool soccar = false)
        {
            MapInfo map = ScriptableObject.CreateInstance<MapInfo>();
            map.name = mapName;
            map.playMode = playMode;
            map.isSoccar = soccar;
            ((UnityEngine.Object)map).name = mapName;
            return map;
        }

        public MapInfo getMapInfo(string mapName)
        {
            // Exact, case-sensitive match. Null entries are skipped, and the result is null when
            // no map has that name.
            return Array.Find(settings.maps, map => map != null && map.name == mapName);
        }

        public bool hasMap(string mapName)
        {
            return getMapInfo(mapName) != null;
        }

        /// <summary>The country flag sprite registered under Resources "Flags/&lt;country code&gt;".</summary>
        public Sprite GetFlagSprite(string countryCode)
        {
            // Null or empty codes return null without loading anything. The code is trimmed and
            // lowercased, so " US" loads "Flags/us". The result is also null when no sprite is
            // found.
            return string.IsNullOrEmpty(countryCode) ? null : Resources.Load<Sprite>("Flags/" + countryCode.Trim().ToLowerInvariant());
        }
    }
}
