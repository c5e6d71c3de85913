/*
 * Drives the garage as a guest through GameRun. Commands go to the "tankoff-garage" page, and
 * results are read back from its state keys, polling with Frames.RunUntil because commands take
 * effect over frames. The legacy canvas buttons and triggers are invoked directly. A shared helper
 * mutates the global settings before entering the garage, leaving two copies of the first tank
 * with the second locked until level 5.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Zalritor;

namespace TankOff.Tests
{
    /// <summary>G1: the garage from the start (the lobby's create-room), through its page and its legacy canvas.</summary>
    public class GarageTests
    {
        /// <summary>A guest in the garage with two tanks, the second one locked until level 5.</summary>
        private static GameRun GuestInGarageWithALockedTank()
        {
            // The settings are changed after GameRun is created but before GuestToGarage, so the
            // garage builds with the two tanks.
            var run = new GameRun();
            GameData.Settings settings = GameData.s.settings;
            settings.carPrefabs = new[] { settings.carPrefabs[0], settings.carPrefabs[0] };
            settings.reqLevelCars = new[] { 0, 5 };
            run.GuestToGarage();
            return run;
        }

        private static JToken Garage(GameRun run, string key) => run.Page["tankoff-garage", key];

        /// <summary>
        /// JToken.DeepEquals compares the page value with the expected token, so an int expectation
        /// matches a JSON integer.
        /// </summary>
        private static void Until(GameRun run, string key, JToken value) =>
            Frames.RunUntil(() => JToken.DeepEquals(Garage(run, key), value), "garage " + key + " = " + value);

        [Fact]
        public void G1_ThePageChoosesATankUpgradesItAndGoesToTheMapButNeverInALockedTank()
        {
            using var run = GuestInGarageWithALockedTank();
            Until(run, "garage.selectedTank", 0);
            JArray tanks = (JArray)Garage(run, "garage.tanks");
            Assert.Equal(new[] { false, true }, tanks.Select(t => (bool)t["locked"]));
            Assert.Equal("Locked Until Level 5", (string)tanks[1]["lockMessage"]);
            Until(run, "garage.credits", GameData.s.settings.startCash);

            // The first level of upgrade 2 costs costForUpgrade(0). The credits drop by that
            // amount and the level reads 1.
            run.Page.Command("tankoff-garage", "buy-upgrade", new { index = 2 });
            Until(run, "garage.credits", GameData.s.settings.startCash - Game.costForUpgrade(0));
            Assert.Equal(1, (int)Garage(run, "garage.upgrades")[2]["level"]);

            // The second tank has its own upgrades, so its credits read the full start cash again.
            run.Page.Command("tankoff-garage", "select-tank", new { index = 1 });   // the second tank: its own upgrades, locked
            Until(run, "garage.locked", true);
            Assert.Equal("Locked Until Level 5", (string)Garage(run, "garage.lockMessage"));
            Until(run, "garage.credits", GameData.s.settings.startCash);
            // The test waits for the lobby's cover to lift first, so a refused go can be seen to
            // leave no cover.
            Frames.RunUntil(() => GameObject.Find("SceneCoverOverlay") == null, "the lobby's cover lifted");
            run.Page.Command("tankoff-garage", "garage-go");   // refused: a go covers the screen before it loads the map
            // From the last tank, direction 1 wraps to tank 0. The scene stays Garage and
            // uncovered, which confirms the go was refused.
            run.Page.Command("tankoff-garage", "garage-nav", new { dir = 1 });   // wraps round to the first (handled after the go)
            Until(run, "garage.selectedTank", 0);
            Assert.Null(GameObject.Find("SceneCoverOverlay"));
            Assert.Equal("Garage", SceneManager.GetActiveScene().name);
            Until(run, "garage.locked", false);
            // Selling the level bought earlier refunds it to the full start cash, then go loads
            // the first map.
            run.Page.Command("tankoff-garage", "sell-upgrade", new { index = 2 });
            Until(run, "garage.credits", GameData.s.settings.startCash);
            run.Page.Command("tankoff-garage", "garage-go");
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == GameData.s.settings.maps[0].name, "the chosen map");
        }

        [Fact]
        public void UpgradesStopAtTheLevelCapAndAtTheBucksLeftAndSellingNothingGivesNothing()
        {
            using var run = new GameRun();
            // With 2000 bucks, upgrade 0 takes five levels for 100+200+300+400+500 = 1500, and the
            // sixth is capped. Upgrade 1 then takes 100 and 200, leaving 200, so its third level
            // at 300 is refused. The earlier sell at level 0 returns nothing.
            GameData.s.settings.startCash = 2000;   // level 0: 2000 bucks; a level costs (level + 1) * 100, five at most
            GameData.s.settings.bucksPerLevel = 100;
            run.GuestToGarage();
            Until(run, "garage.credits", 2000);

            run.Page.Command("tankoff-garage", "sell-upgrade", new { index = 0 });
            for (int i = 0; i < 6; i++) run.Page.Command("tankoff-garage", "buy-upgrade", new { index = 0 });   // 1500: capped at 5
            for (int i = 0; i < 4; i++) run.Page.Command("tankoff-garage", "buy-upgrade", new { index = 1 });   // 100 + 200, then 300 > 200 left
            Until(run, "garage.credits", 200);
            // Half a second more of play ensures no queued command changes the state after credits
            // reach 200.
            GameRun.Play(0.5);
            JToken upgrades = Garage(run, "garage.upgrades");
            Assert.Equal(new[] { 5, 2, 0 }, upgrades.Take(3).Select(u => (int)u["level"]));
            Assert.True((bool)upgrades[0]["maxed"]);
            Assert.False((bool)upgrades[1]["canBuy"]);
            Assert.Equal(200, (int)Garage(run, "garage.credits"));
        }

        [Fact]
        public void G1_TheLegacyCanvasCyclesRefusesALockedGoReturnsToTheLobbyAndBuysAMap()
        {
            using var run = GuestInGarageWithALockedTank();
            // Next on the canvas sets chosenCarNum to 2, the locked tank. GO fires on
            // pointer-down, but two seconds later the scene is still Garage.
            Transform nav = Object.FindObjectOfType<GarageNavCanvas>().transform;
            nav.Find("NextBtn").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(2, Game.chosenCarNum);
            nav.Find("GoBtn").GetComponent<EventTrigger>().OnPointerDown(new PointerEventData(EventSystem.current));   // GO on pointer-down
            GameRun.Play(2);
            Assert.Equal("Garage", SceneManager.GetActiveScene().name);
            nav.Find("PreviousBtn").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(1, Game.chosenCarNum);

            // The lobby button leaves for the Lobby, and create-room with map 0 brings the run
            // back to the Garage.
            GameObject.Find("Button_Lobby").GetComponent<Button>().onClick.Invoke();   // GarageUI.exitToLobby
            run.Reach("Lobby", "tankoff-lobby");
            run.Page.Command("tankoff-lobby", "create-room", new { mapIndex = 0 });
            run.Reach("Garage", "tankoff-garage");

            // buy maps with ClientData's 1000 bucks: 10 acres for $500; 20 acres for $5000 can't be bought
            Assert.False(GameObject.Find("BuyMap20").GetComponent<Button>().interactable);
            // With 1000 bucks, the $500 map leaves 500 and marks 10 acres owned with map id 2. The
            // purchase panel is shown, and the bought map's scene then loads.
            Button buy10 = GameObject.Find("BuyMap10").GetComponent<Button>();
            Assert.Equal("10 Acres\n$500", buy10.GetComponentInChildren<Text>().text);
            buy10.onClick.Invoke();
            Assert.Equal(500, ClientData.s.Bucks);
            Assert.True(ClientData.s.isOwned(10));
            Assert.Equal(2, ClientData.chosenMapID);
            Assert.Equal("You Purchased\n10 Acres!", BuyMapsPanel.s.purchasedPanel.GetComponentInChildren<Text>().text);
            string map = BuyMapsPanel.s.mapSceneName;
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == map, "the bought map");
        }
    }
}
