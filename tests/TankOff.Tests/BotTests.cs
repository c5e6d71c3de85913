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
        /// <summary>Puts a tank <paramref name="short"/> metres short of a point on its way there, at rest, heading for it (the drive
        /// across the map takes longer than a test).</summary>
        static void Place(PlayerEntity tank, Vector3 target, float @short)
        {
            // Flattened so the tank is placed and faced along the ground, whatever the target's
            // height.
            Vector3 away = tank.tf.position - target;
            away.y = 0;
            // The tank starts 0.2 m above the point and faces the target.
            tank.tf.SetPositionAndRotation(target + away.normalized * @short + Vector3.up * 0.2f, Quaternion.LookRotation(-away));
            // Moving the transform does not stop the body, so velocities are cleared or the old
            // motion would carry on.
            tank.rb.linearVelocity = tank.rb.angularVelocity = Vector3.zero;
        }

        [Fact]
        public void BotsJoinAPlayerAloneDriveShootAndRunTheEnemyFlagHome()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle();

            // alone in the room: the bots fill the match, every other one an enemy; each team's first bot runs for the enemy flag
            List<Player> bots = BotManager.s.bots;
            // Sorted, so the order in which the bots were added does not matter.
            Assert.Equal(new[] { "blue", "blue", "blue", "red", "red" }, bots.Select(b => b.teamName).OrderBy(t => t));
            Player runner = bots.Single(b => b.teamName == "blue" && b.curEntity.botBrain.intent == BotBrain.Intention.CaptureFlag);
            Flag redFlag = FlagManager.s.flagRed;
            // Start positions are kept to check below that every bot moved more than 10 m.
            var from = bots.ToDictionary(b => b, b => b.curEntity.tf.position);
            float toFlag = Vector3.Distance(runner.curEntity.tf.position, redFlag.tf.position);
            // A baseline: only shots fired after this point count.
            int shots = mgProjectile.qaFireCount;

            // they drive toward their targets, and shoot when the team's shot gate lets them
            Frames.RunUntil(() => mgProjectile.qaFireCount > shots, "a bot's shot (within the gun's reach)");
            GameRun.Play(3);
            Assert.All(bots, b => Assert.True(Vector3.Distance(from[b], b.curEntity.tf.position) > 10, b.nickname + " drove"));
            // The runner must have closed at least 20 m on the red flag.
            Assert.True(Vector3.Distance(runner.curEntity.tf.position, redFlag.tf.position) < toFlag - 20);

            // the runner takes the red flag and heads home with it (nobody shoots it on the way: the QA switch)
            GameEditor.s.ToggleBotShooting();
            runner.curEntity.botBrain.enableGroundSeparation = false;   // a bot near the flag pushes its aim off it, and it can circle the flag for long
            Place(runner.curEntity, redFlag.tf.position, 25);
            Frames.RunUntil(() => runner.curEntity.flagAttached == redFlag, "the runner taking the red flag");
            GameRun.Play(0.2);
            // 0.2 s after the grab, the runner's target must already lie within 120 of the blue
            // base.
            Assert.True(Vector3.Distance(runner.curEntity.botBrain.botTargetPos, Base.blue.pos) < 120);

            // at its base the capture counts, once
            Place(runner.curEntity, Base.blue.pos, 25);
            Frames.RunUntil(() => Game.s.gameState == GameState.FlagCaptured, "the capture");
            Assert.Equal(1, Game.s.teamBlueFlags);
            Assert.Equal(1, runner.flagsWon);
            Assert.Equal("blue", Game.s.winningTeam);
            Assert.True(redFlag.attachedToBase);
        }

        [Fact]
        public void TheBotsMakeWayForAHumanWhoJoinsAndComeBackWhenThePlayerIsAloneAgain()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle();
            Assert.Equal(5, BotManager.s.bots.Count);

            SecondPlayer bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 120));
            // Bob is a real second client, so every bot must leave.
            Frames.RunUntil(() => BotManager.s.bots.Count == 0, "the bots leaving");
            Assert.False(BotManager.s.isActive);
            Assert.Equal(new[] { "Bob" }, Game.s.otherPlayers.Select(p => p.nickname));

            bob.Leave();
            Frames.RunUntil(() => BotManager.s.bots.Count == 5, "the bots coming back");
            Assert.True(BotManager.s.isActive);
            GameRun.Play(1);
        }

        [Fact]
        public void ABotThatTouchedTheBallLastScoresItsTeamsGoal()
        {
            using var run = new GameRun();
            run.GuestToGarage(1);   // Bayou, the Soccar pitch
            // The client plays blue, so a red bot scoring puts the goal against the client's team.
            run.ToBattle("blue");
            Player bot = BotManager.s.bots.First(b => b.teamName == "red");
            SoccarBall ball = SoccarBall.s;

            // the ball in the bot's path: it drives through it (the engine has no contact solver: a touch, not a kick)
            ball.rb.position = ball.tf.position = bot.curEntity.tf.position + bot.curEntity.tf.forward * 6 + Vector3.up;
            Frames.RunUntil(() => ball.lastTouchedBy == bot, "the bot's touch");

            // the ball then rolls into the blue goal: the red bot scored
            ball.rb.position = ball.tf.position = new Vector3(0, 2, ball.goalZ - 3);
            ball.rb.linearVelocity = Vector3.forward * 20;
            Frames.RunUntil(() => ball.inGoalMode, "the goal");
            Assert.Equal(1, bot.goalsWon);
            // The tuple is (red, blue).
            Assert.Equal((1, 0), (Game.s.teamRedGoals, Game.s.teamBlueGoals));
        }

        [Fact]
        public void TheShotGateStaggersATeamRollsByDistanceAndStopsWhenTheEditorSaysSo()
        {
            using var dir = new TempDir();
            // A bare boot with no match: only the BotManager below is live.
            Frames.BootBare(dir.Path);
            var bots = new GameObject("BotManager").AddComponent<BotManager>();
            // Chances of 1 and 0 make each roll certain, so every verdict is deterministic.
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
            // teamShotSpacing has passed, so this block comes from the editor switch and not from
            // the stagger.
            Assert.Equal(BotFireVerdict.StaggerBlocked, bots.JudgeBotShot("blue", 0));
            // No frame in this test may have thrown.
            Assert.Empty(Engine.Exceptions);
        }
    }
}
