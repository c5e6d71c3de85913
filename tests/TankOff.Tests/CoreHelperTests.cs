/*
 * Checks a set of small game helpers through the calls the game makes. Scriptable variables report
 * value changes, and a named event registry hands back the registered event. Onboarding flags
 * survive a reboot through player prefs, and a ballistic solver's aim is confirmed by flying the
 * shot step by step. Score, XP, resolution, startup-gate and team-material rules are checked
 * against fixed numbers. The only order the tests need is in the onboarding test, where a frame
 * must run between writing prefs and rebooting so the prefs reach the disk.
 */
using System;
using System.Collections.Generic;
using TankOff.UnityPlayer;
using Telsalin.Runtime.Events;
using UnityEngine;
using UnityEngine.StandIn;
using Zalritor.Core;
using Zalritor.Core.Keys;
using Zalritor.Core.Math;
using Zalritor.SOA;
using Zalritor.SOA.Events;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>K1: the helpers of 003, 008 and 010 as the game calls them.</summary>
    public class CoreHelperTests
    {
        [Fact]
        public void SoaVariablesNotifyOnChangeAndEventsReachTheBroker()
        {
            // Three writes produce only two notifications, true and then false, so one of the two
            // writes of true goes unreported.
            var flag = ScriptableObject.CreateInstance<BoolVar>();
            var seen = new List<bool>();
            flag.OnValueChanged += seen.Add;
            flag.SetValue(true);
            flag.Value = true;
            flag.Value = false;
            Assert.Equal(new[] { true, false }, seen);

            var endpoint = ScriptableObject.CreateInstance<StringVar>();
            string got = null;
            endpoint.OnValueChanged += v => got = v;
            endpoint.Value = "ws://127.0.0.1:2567";
            Assert.Equal("ws://127.0.0.1:2567", got);

            // The event is registered under its Name after the object name is set, then fetched by
            // the literal "RoundStarted", so the lookup key is the object's name.
            var roundStarted = ScriptableObject.CreateInstance<GameEvent>();
            roundStarted.name = "RoundStarted";
            int raised = 0;
            EventBroker.Register(roundStarted.Name, roundStarted);
            // The handler is attached to the instance that Get returns, so a count of exactly one
            // after Raise shows that Get hands back the registered event. An unknown key yields
            // null rather than an exception.
            EventBroker.Get("RoundStarted").Raised += () => raised++;
            roundStarted.Raise();
            Assert.Equal(1, raised);
            Assert.Null(EventBroker.Get("Unknown"));
        }

        [Fact]
        public void OnboardingProgressIsKeptInPlayerPrefs()
        {
            // A fresh TempDir gives the first boot an empty prefs store. With nothing stored,
            // every flag except HUD diagnostics starts true.
            using var dir = new TempDir();
            Host.Boot(dir.Path);
            Assert.True(OnboardingState.IsFirstSession);
            Assert.True(OnboardingState.ShouldOfferTraining);
            Assert.True(OnboardingState.ShouldShowControlsOverlay);
            Assert.False(OnboardingState.ShouldShowHudDiagnostics);

            // Both marks clear their flags within the same session, with no reboot in between.
            OnboardingState.MarkTrainingSkipped();
            OnboardingState.MarkControlsSeen();
            Assert.False(OnboardingState.ShouldOfferTraining);
            Assert.False(OnboardingState.ShouldShowControlsOverlay);

            // The second boot reads the same directory, so the flushed prefs must carry both the
            // recorded match and the earlier marks.
            OnboardingState.RecordMatchCompleted();
            Engine.Frame();   // PlayerPrefs reach the disk at the end of the frame
            Host.Boot(dir.Path);
            Assert.False(OnboardingState.IsFirstSession);
            Assert.False(OnboardingState.ShouldOfferTraining);
            Assert.False(OnboardingState.ShouldShowControlsOverlay);
        }

        /// <summary>
        /// Semi-implicit Euler integration with a 1 ms step: velocity first takes gravity minus
        /// linear drag times velocity, then position advances by the new velocity. It gives the
        /// solver's answer an independent check. Because t accumulates in float, the step count can
        /// be off by one, which the 0.5 m tolerance absorbs.
        /// </summary>
        private static Vector3 Fly(Vector3 from, Vector3 velocity, Vector3 gravity, float drag, float seconds)
        {
            const float dt = 0.001f;
            for (float t = 0; t < seconds; t += dt)
            {
                velocity += (gravity - drag * velocity) * dt;
                from += velocity * dt;
            }
            return from;
        }

        [Fact]
        public void BallisticSolverLeadsAMovingTargetWithinReach()
        {
            // The target is 100 m downrange and 20 m to the side, moving 8 m/s along z. At 60 m/s
            // with 0.1 drag, a 45° cap and a 5 s life, the low arc must be reachable.
            var q = new BallisticQuery
            {
                firePos = new Vector3(0, 1, 0), muzzleSpeed = 60f, gravity = new Vector3(0, -9.81f, 0),
                targetPos = new Vector3(100, 1, 20), targetVel = new Vector3(0, 0, 8), maxElevationDeg = 45f,
                projectileLife = 5f, linearDrag = 0.1f, preferLowArc = true,
            };
            BallisticAimResult low = BallisticSolver.Solve(ref q);
            Assert.True(low.canHit);
            Assert.False(low.isHighArc);
            // The shot is flown for the solver's time of flight and compared with the target
            // extrapolated linearly over the same time. Landing within 0.5 m shows the solution
            // accounts for both drag and lead.
            Vector3 landed = Fly(q.firePos, low.aimDirection * q.muzzleSpeed, q.gravity, q.linearDrag, low.timeOfFlight);
            Vector3 target = q.targetPos + q.targetVel * low.timeOfFlight;
            Assert.True((landed - target).magnitude < 0.5f, "missed by " + (landed - target).magnitude);
            // Only the x component is compared: the direction toward aimPoint must match
            // aimDirection to within 1e-4.
            Assert.InRange((low.aimPoint - q.firePos).normalized.x - low.aimDirection.x, -1e-4f, 1e-4f);

            // Without the elevation cap and preferring the high arc, the slower lob is chosen.
            q.preferLowArc = false;
            // A cap of 0 stands for no elevation limit, as the comment above states.
            q.maxElevationDeg = 0f;
            // The lob stays in the air longer, so the life is raised to keep it from being
            // rejected for outliving the projectile.
            q.projectileLife = 20f;
            BallisticAimResult high = BallisticSolver.Solve(ref q);
            Assert.True(high.isHighArc);
            // The lob is both slower and steeper than 45°, which is why the cap had to be lifted
            // to allow it.
            Assert.True(high.timeOfFlight > low.timeOfFlight && high.launchElevationDeg > 45f);

            // Out of reach (or only reachable above the cap, or after the projectile's life): no shot.
            q.maxElevationDeg = 45f;
            q.preferLowArc = true;
            // At 2000 m the target is beyond 60 m/s with drag, and the solver reports canHit false
            // rather than throwing.
            q.targetPos = new Vector3(2000, 1, 0);
            Assert.False(BallisticSolver.Solve(ref q).canHit);
        }

        [Fact]
        public void KeysScoresXpResolutionAndTeamRules()
        {
            // The false variant yields four zeroed properties. With true, "blueGoals" is among
            // them and is 0.
            Assert.Equal(4, MatchScoreReset.BuildZeroedRoomProps(false).Count);
            Assert.Equal(0, MatchScoreReset.BuildZeroedRoomProps(true)["blueGoals"]);

            // The bonus is asymmetric: (5, 3) gives -2 while (3, 5) gives 10.
            Assert.Equal(-2, XpMath.LevelDiffBonus(5, 3));
            Assert.Equal(10, XpMath.LevelDiffBonus(3, 5));
            Assert.Equal(0.36f, TrackScrollOffset.Compute(360, 1), 3);

            // A 3840×2160 window capped at 1920×1920 becomes 1920×1080, keeping 16:9. Caps of 100
            // leave 1280×720 unchanged. When the width variable reads "200" and the height "1024",
            // the reader returns (0, 1024).
            Assert.Equal((1920, 1080), UwbBrowserResolutionPolicy.ComputeInternalResolution(3840, 2160, 1920, 1920));
            Assert.Equal((1280, 720), UwbBrowserResolutionPolicy.ComputeInternalResolution(1280, 720, 100, 100));
            Assert.Equal((0, 1024), UwbBrowserResolutionPolicy.ReadMaxFromEnvironment(k => k == "UWB_BROWSER_MAX_WIDTH" ? "200" : "1024"));

            // The gate arms once and refuses while armed. MarkRetryable lets it arm again, and
            // after MarkFatal it refuses.
            var gate = new UwbDesktopUiStartupGate();
            Assert.True(gate.TryArm());
            Assert.False(gate.TryArm());
            gate.MarkRetryable();
            Assert.True(gate.TryArm());
            gate.MarkFatal();
            Assert.False(gate.TryArm());

            // Materials are built with a null shader just to carry names. "Red" resolves to the
            // red instance and an empty name to null. Once blue is destroyed, whatever Resolve
            // returns for "blue" must fail CanRecolour.
            var blue = new Material((Shader)null) { name = "Blue" };
            var red = new Material((Shader)null) { name = "Red" };
            Assert.Same(red, TeamMaterialResolver.Resolve("Red", blue, red));
            Assert.Null(TeamMaterialResolver.Resolve("", blue, red));
            UnityEngine.Object.DestroyImmediate(blue);
            Assert.False(TeamMaterialResolver.CanRecolour(TeamMaterialResolver.Resolve("blue", blue, red)));
            // The "(Instance)" suffix Unity adds to runtime material copies still counts as
            // ColorMe.
            Assert.True(TeamMaterialResolver.IsColorMe("ColorMe (Instance)"));
            Assert.False(TeamMaterialResolver.IsColorMe("Red"));
        }
    }
}
