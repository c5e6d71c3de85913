using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor;
using Zalritor.Core.Math;

namespace TankOff.Tests
{
    /// <summary>M18: the bots (BotManager, BotBrain) in a match.</summary>
    public class BotTests
    {
        [Fact]
        public void TheBotsMakeWayForAHumanWhoJoinsAndComeBackWhenThePlayerIsAloneAgain()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle();
            Assert.Equal(5, BotManager.s.bots.Count);

            SecondPlayer bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 120));
            Frames.RunUntil(() => BotManager.s.bots.Count == 0, "the bots leaving");
            Assert.False(BotManager.s.isActive);
            Assert.Equal(new[] { "Bob" }, Game.s.otherPlayers.Select(p => p.nickname));

            bob.Leave();
            Frames.RunUntil(() => BotManager.s.bots.Count == 5, "the bots coming back");
            Assert.True(BotManager.s.isActive);
            GameRun.Play(1);
        }

        [Fact]
        public void TheShotGateStaggersATeamRollsByDistanceAndStopsWhenTheEditorSaysSo()
        {
            using var dir = new TempDir();
            Frames.BootBare(dir.Path);
            var bots = new GameObject("BotManager").AddComponent<BotManager>();
            bots.nearShotChance = 1;
            bots.farShotChance = 0;
            Engine.Frame();

            Assert.Equal(BotFireVerdict.Fire, bots.JudgeBotShot("red", 0));
            Assert.Equal(BotFireVerdict.StaggerBlocked, bots.JudgeBotShot("red", 0));   // a team-mate just fired
            Assert.Equal(BotFireVerdict.Fire, bots.JudgeBotShot("blue", 0));            // the other team has its own turn
            for (int i = 0; i < 30; i++) Engine.Frame();                                   // past teamShotSpacing
            Assert.Equal(BotFireVerdict.RollFailed, bots.JudgeBotShot("red", bots.fireRange));   // out at range: no chance
            bots.nearShotChance = 0;
            Assert.Equal(BotFireVerdict.BurstTap, bots.JudgeBotShot("red", bots.burstDist / 2));   // a missed roll up close retries soon

            new GameObject("GameEditor").AddComponent<GameEditor>().ToggleBotShooting();
            for (int i = 0; i < 30; i++) Engine.Frame();
            Assert.Equal(BotFireVerdict.StaggerBlocked, bots.JudgeBotShot("blue", 0));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
