using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zalritor;

namespace TankOff.Tests
{
    /// <summary>M21: the world scripts, grouped by what they do, in the scenes of the start.</summary>
    public class WorldTests
    {
        /// <summary>
        /// Found by type name, the first match, or null when no such script is in the scene.
        /// </summary>
        private static MonoBehaviour Script(string type) => Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(m => m.GetType().Name == type);

        [Fact]
        public void M21_TheIntroOrbitsShowsTheLogoAndGoesOnToTheLobbyAndTimeScaleHoldsItsScale()
        {
            using var run = new GameRun();
            mgMarsCamOrbit orbit = Object.FindObjectOfType<mgMarsCamOrbit>();
            GameObject logo = GameObject.Find("Canvas").transform.Find("LogoIntro").gameObject;
            // The intro runs the orbit at 3.5× speed. Neither the logo nor readyForLogo is on yet.
            Frames.RunUntil(() => Time.timeScale == 3.5f, "the sped-up orbit");
            Assert.False(logo.activeSelf || orbit.readyForLogo);
            Frames.RunUntil(() => logo.activeSelf, "the logo");
            Assert.True(orbit.readyForLogo);
            run.Reach("Lobby", "tankoff-lobby");
            // Leaving the intro puts the time scale back to 1.
            Assert.Equal(1f, Time.timeScale);

            // a TimeScale object: its scale from the end of the frame it comes on, the one before back when it goes
            var slow = new GameObject("SlowMotion");
            // The object is inactive while the component is added, so scaleWhileEnabled is set
            // before the component is first enabled.
            slow.SetActive(false);
            slow.AddComponent<TimeScale>().scaleWhileEnabled = 0.25f;
            slow.SetActive(true);
            // The scale applies from the end of the enabling frame, so one frame is needed.
            // Disabling restores it at once.
            Engine.Frame();
            Assert.Equal(0.25f, Time.timeScale);
            slow.SetActive(false);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void M21_ObjectsShownByDistanceGameStatePublisherAndSponsor()
        {
            using var run = new GameRun(publisher: Publisher.CrazyGames);   // the build for the CrazyGames portal
            run.GuestToGarage();
            run.ToBattle("red");
            var tank = (mgCar)Game.s.client.curEntity;
            // Inactive objects are searched too, since hidden ones are what is checked. Single
            // requires exactly one object with the name.
            bool Shown(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(t => t.name == name).gameObject.activeSelf;

            // the tower's lights (DisableDist): off while the camera is over 300 m away, on once the tank is close
            DisableDist tower = Object.FindObjectOfType<DisableDist>();
            GameObject lights = tower.objs.Single();
            // The camera starts over 300 m from the tower.
            Frames.RunUntil(() => !lights.activeSelf, "the lights off from afar");
            // Body and transform are both moved, so physics does not put the tank back. This puts
            // it 60 m from the tower.
            tank.rb.position = tank.tf.position = tower.transform.position + new Vector3(0, 1, -60);
            Frames.RunUntil(() => lights.activeSelf, "the lights on close by");

            // shown in the battle only (GameStateExclusiveObj)
            Assert.True(Shown("BattleOnly"));
            // The switch shows or hides objects at once, with no frame between.
            Game.s.startGameState(GameState.Results);
            Assert.False(Shown("BattleOnly"));
            Game.s.startGameState(GameState.Battle);
            Assert.True(Shown("BattleOnly"));

            // a sponsor's board stays on its own portal only; the publisher objects know only "None"
            Assert.Equal((true, false, false, false), (Shown("Board-CrazyGames"), Shown("Board-Poki"), Shown("NotOnCrazyGames"), Shown("PublisherBoard-CrazyGames")));
        }

        [Fact]
        public void M21_TeamColoursHoverSkyGoalMaterialAndTheValentineHeart()
        {
            using var run = new GameRun();
            run.GuestToGarage(1);   // Bayou, the Soccar pitch
            run.ToBattle("red");
            Player me = Game.s.client;

            // the valentine heart, hit by the client's shell: XP, and a new heart ahead of the client
            MonoBehaviour heart = Script("Heart");
            int xp = me.xpEarned;
            mgGun gun = me.curEntity.gun;
            gun.weaponLauncher.Shoot(gun, heart.transform.position - gun.firePoint.position);
            // Unity's bool conversion makes a destroyed object false, so this waits for the
            // heart's destruction.
            Frames.RunUntil(() => !heart, "the heart hit");
            Assert.True(me.xpEarned > xp);
            MonoBehaviour next = Script("Heart");
            // The new heart is placed over 500 m from the client's tank.
            Assert.True(Vector3.Distance(next.transform.position, me.curEntity.tf.position) > 500);

            // the crew in the hatch wears the team's texture
            Assert.Equal("crew-red", me.curEntity.GetComponentInChildren<SkinnedMeshRenderer>().material.mainTexture.name);
            Player blueBot = BotManager.s.bots.First(b => b.teamName == "blue");
            Assert.Equal("crew-blue", blueBot.curEntity.GetComponentInChildren<SkinnedMeshRenderer>().material.mainTexture.name);

            // a pause menu button under the pointer (Esc shows them): the hover cursor and white text, back when it leaves
            Frames.Press(KeyCode.Escape);
            var hover = PauseMenuPanel.s.btnContinue.GetComponent<ButtonHover>();
            Text label = hover.GetComponentInChildren<Text>();
            Color before = label.color;
            hover.OnPointerEnter(new PointerEventData(EventSystem.current));
            // Cursor.texture is null for the default cursor, hence the ?. operator.
            Assert.Equal(("Cursor-Hover", Color.white), (Cursor.texture?.name, label.color));
            hover.OnPointerExit(new PointerEventData(EventSystem.current));
            Assert.Equal((null, before), (Cursor.texture, label.color));
            Frames.Press(KeyCode.Escape);

            // a goal: the goals' nets flash the goal material, and take theirs back for the next round
            Material net = GameObject.Find("Goal-blue").GetComponentInChildren<MeshRenderer>().materials[0];
            Color netColor = net.color;
            // One unit past goalZ puts the ball inside the goal.
            SoccarBall.s.rb.position = SoccarBall.s.transform.position = new Vector3(0, 3, SoccarBall.s.goalZ + 1);
            Frames.RunUntil(() => !net.color.Equals(netColor), "the goal");
            Assert.Equal(new Color(1, 0.9f, 0.2f), net.color);
            // Up to 30 s for the next round to restore the nets.
            Frames.RunUntil(() => net.color.Equals(netColor), "the next round", 30);

            // the HD sky: off by itself when the frame rate falls under 25 after 600 frames, H toggles it
            SkyMaster sky = Object.FindObjectOfType<SkyMaster>();
            // isEnabledHD is non-public, so it is read by reflection.
            bool Hd() => (bool)typeof(SkyMaster).GetProperty("isEnabledHD", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sky);
            while (Game.s.cFrame <= 600) Engine.Frame();
            Assert.True(Hd());
            // 0.1 s frames are 10 fps, under 25. Up to 60 frames are allowed for HD to go off.
            for (int i = 0; i < 60 && Hd(); i++) Engine.Frame(0.1f);
            Assert.False(Hd());
            // H is held for one frame, one toggle.
            InputState.SetKey(KeyCode.H, true);
            Engine.Frame();
            InputState.SetKey(KeyCode.H, false);
            Assert.True(Hd());
        }

        [Fact]
        public void M21_TheLakeItsTunnelAndTheEndWallsActOnTheTank()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("red");
            var tank = (mgCar)Game.s.client.curEntity;
            void DriveTo(Vector3 at)
            {
                tank.rb.position = tank.tf.position = at;
                // The velocity is zeroed so the tank does not keep the speed it had before the
                // move.
                tank.rb.linearVelocity = Vector3.zero;
            }

            // into the lake and its tunnel, then out
            DriveTo(new Vector3(280, 1, 0));
            Frames.RunUntil(() => tank.isInLake, "the tank in the lake");
            Assert.False(tank.insideUnderwaterTunnel);
            DriveTo(new Vector3(250, 1, 0));
            Frames.RunUntil(() => tank.insideUnderwaterTunnel, "the tank in the tunnel");
            DriveTo(new Vector3(0, 1, 0));
            Frames.RunUntil(() => !tank.insideUnderwaterTunnel && !tank.isInLake, "the tank out of the water");

            // the far wall sends it back toward the middle at 130 m/s
            DriveTo(new Vector3(100, 1, 449));
            Frames.RunUntil(() => tank.rb.linearVelocity.z < 0, "the wall");
            // From (100, 449) toward the middle. The length is about 460, so the velocity is about
            // (-28.3, 0, -126.9). It is checked to within 1 m/s, with the tank facing within 1°.
            Vector3 back = new Vector3(-100, 0, -449).normalized * 130;
            Assert.True((tank.rb.linearVelocity - back).magnitude < 1, tank.rb.linearVelocity.ToString());
            Assert.True(Vector3.Angle(tank.tf.forward, back) < 1);
        }

        [Fact]
        public void M21_SkidTrailsDustWakesAndDebris()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("red");
            var tank = (mgCar)Game.s.client.curEntity;
            WheelCollider[] wheels = tank.GetComponentsInChildren<WheelCollider>();
            ParticleSystem.EmissionModule dust = wheels[0].GetComponentInChildren<ParticleSystem>().emission;

            // sliding sideways over the dirt: skid trails under the wheels, the skid sound, dust
            Frames.RunUntil(() => wheels.All(w => w.isGrounded), "the tank on its wheels");
            Frames.RunUntil(() =>
            {
                // The velocity is reset to 20 m/s sideways every frame, with the vertical part
                // kept, so friction cannot end the slide.
                tank.rb.linearVelocity = tank.tf.right * 20 + Vector3.up * tank.rb.linearVelocity.y;
                return wheels.Any(w => w.transform.Find("SkidTrail(Clone)")) && dust.rateOverTimeMultiplier > 0.1f
                    && wheels.Any(w => w.GetComponent<AudioSource>().isPlaying);   // one skid sound in the match at a time
            }, "the skid");

            // the slide ends: the trails stay on the ground, the sound stops, the dust settles
            tank.rb.linearVelocity = Vector3.zero;
            Frames.RunUntil(() => !wheels.Any(w => w.transform.Find("SkidTrail(Clone)")), "the slide's end");
            // Finished trails are unparented from the wheels and stay in the scene.
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "SkidTrail(Clone)" && t.parent == null);
            Assert.DoesNotContain(wheels, w => w.GetComponent<AudioSource>().isPlaying);
            Frames.RunUntil(() => dust.rateOverTimeMultiplier < 0.001f, "the dust settling");

            // another player's tank crossing the sea in view off the island's shore: its wake, each segment gone after 3 s
            tank.rb.position = tank.tf.position = new Vector3(960, 1, 0);
            tank.tf.rotation = Quaternion.Euler(0, 90, 0);
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(1040, -9.5f, -20));
            float start = Time.time;
            Frames.RunUntil(() =>
            {
                // Bob is streamed along +z at 10 m/s, at y -9.5.
                bob.Stream(new Vector3(1040, -9.5f, -20 + 10 * (Time.time - start)), new Vector3(0, 0, 10));
                return Object.FindObjectsOfType<Transform>().Count(t => t.name == "WakeSeg(Clone)") >= 3;
            }, "Bob's wake");
            bob.Leave();
            // 3.5 s is past the 3 s lifetime of each segment.
            GameRun.Play(3.5);
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "WakeSeg(Clone)");

            // debris: the map's pool of 64 clods, parked asleep under the world (nothing in the game throws one: spawnDebri has no caller)
            Transform pool = GameObject.Find("SkidChunks").transform;
            Assert.Equal(64, pool.childCount);
            for (int i = 0; i < 64; i++)
                Assert.True(pool.GetChild(i).position == Vector3.down * (i + 9999f) && pool.GetChild(i).GetComponent<Rigidbody>().IsSleeping(), "clod " + i);
        }
    }
}
