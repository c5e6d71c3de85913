using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor;

namespace TankOff.Tests
{
    /// <summary>Combat from the start: the tank driven from the keys, aim and fire, damage, death and respawn, the soldier.</summary>
    public class CombatTests
    {
        /// <summary>Where the main camera shows a world point, in screen pixels (ScreenPointToRay's pinhole, inverted).</summary>
        private static Vector2 ScreenPoint(Vector3 world)
        {
            // Inverts the pinhole of ScreenPointToRay, so the point must lie in front of the
            // camera. At local z 0 this divides by zero, and behind the camera the signs flip.
            // Example: fov 60 (tan 30° ≈ 0.577), aspect 16:9, local (1, 0, 10) gives x ≈ (1 +
            // 0.0975) / 2 × 1280 ≈ 702 px on a 1280-wide screen.
            Camera cam = Game.s.cam;
            // The inverse camera rotation brings the offset into camera space, where z is the
            // depth along the view.
            Vector3 local = Quaternion.Inverse(cam.transform.rotation) * (world - cam.transform.position);
            float tan = (float)System.Math.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2);
            return new Vector2((local.x / (local.z * tan * cam.aspect) + 1) / 2 * Screen.width, (local.y / (local.z * tan) + 1) / 2 * Screen.height);
        }

        /// <summary>A match from the start: guest, a room on the CTF map, the red team; a second player (blue) joins
        /// 80 m ahead of the client's tank (or at that offset from it), so the bots leave.</summary>
        private static SecondPlayer Duel(GameRun run, Vector3? offset = null)
        {
            run.GuestToGarage();
            run.ToBattle("red");
            // The offset below is taken from the client's tank, and later checks compare RPC
            // arguments with the client's view id, so both must exist first.
            Frames.RunUntil(() => Game.s.client.photonID > 0, "the client's view id");
            Vector3 ahead = Game.s.client.curEntity.tf.position + (offset ?? Vector3.forward * 80);
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", ahead);
            // Callers look Bob's player up by view id right after this, so it must be known here
            // before returning.
            Frames.RunUntil(() => Game.s.getPlayerWithPhotonID(bob.ViewId) != null && BotManager.s.bots.Count == 0, "Bob's tank, the bots gone");
            // Zero velocity keeps Bob's tank standing where it joined, a still target.
            bob.Stream(ahead, Vector3.zero);
            return bob;
        }

        /// <summary>Holds the mouse button on the point of the screen showing <paramref name="target"/> until <paramref name="done"/>.</summary>
        private static void FireAt(Transform target, System.Func<bool> done, string what)
        {
            Frames.RunUntil(() =>
            {
                // Re-aimed every frame because the target and the camera move while the button is
                // held. Half a metre up puts the point above the target's origin.
                InputState.SetMousePosition(ScreenPoint(target.position + Vector3.up * 0.5f));
                InputState.SetMouseButton(0, true);
                return done();
            }, what);
            InputState.SetMouseButton(0, false);
        }

        [Fact]
        public void M4_TheTankDrivesFromTheKeys_SteersJumpsAndTurbos_AndSinksInTheSea()
        {
            using var run = new GameRun();
            // 200 m to the side on x keeps Bob out of the tank's path along z. He is still needed
            // to receive the drowning RPC.
            SecondPlayer bob = Duel(run, new Vector3(200, 0, 0));
            Player client = Game.s.client;
            mgCar tank = client.drivingCar;
            // The drive, turbo and jump checks below assume all four wheels in contact.
            Frames.RunUntil(() => tank.wheelsOnGround == 4, "the tank on its wheels");
            Vector3 start = tank.tf.position;

            InputState.SetKey(KeyCode.W, true);
            GameRun.Play(2);
            // More than 20 m in 2 s is an average above 10 m/s.
            Assert.True(tank.tf.position.z - start.z > 20 && tank.engineThrottle > 0, "it drives ahead: " + tank.tf.position);
            // Taken before the turn, so the turbo must beat the plain cruise speed.
            float cruise = tank.curSpeed;
            InputState.SetKey(KeyCode.D, true);
            GameRun.Play(1);
            InputState.SetKey(KeyCode.D, false);
            // Euler y runs 0 to 360, clockwise seen from above, so a right turn reads from 10 up
            // and a left one would read near 360.
            Assert.InRange(tank.tf.eulerAngles.y, 10, 120);   // turned right
            InputState.SetKey(KeyCode.LeftShift, true);
            GameRun.Play(1);
            Assert.True(tank.turboActive && tank.turboJuice < 100 && tank.curSpeed > cruise, "turbo: " + tank.curSpeed + " > " + cruise);
            InputState.SetKey(KeyCode.LeftShift, false);
            InputState.SetKey(KeyCode.W, false);
            Frames.RunUntil(() => tank.curSpeed < 1, "the tank stopping");

            InputState.SetKey(KeyCode.Space, true);
            // Both conditions are needed: no wheel touching alone could be a bump, while the
            // height above 1 m makes it a jump.
            Frames.RunUntil(() => tank.wheelsOnGround == 0 && tank.tf.position.y > 1, "the jump");
            InputState.SetKey(KeyCode.Space, false);
            Frames.RunUntil(() => tank.wheelsOnGround == 4, "the landing");

            // off the island's edge into the sea: it floats, and drowns
            tank.tf.position = new Vector3(0, 0.2f, 990);
            // Identity faces +z, so W drives it on past z 990 into the sea.
            tank.tf.rotation = Quaternion.identity;
            InputState.SetKey(KeyCode.W, true);
            Frames.RunUntil(() => tank.tf.position.y < Game.s.waterY + 1, "the sea");
            InputState.SetKey(KeyCode.W, false);
            Frames.RunUntil(() => tank.health < 50, "drowning");
            // Checked once health is below 50, after time in the water: the tank must stay between
            // 2 m below and 1 m above the water line.
            Assert.InRange(tank.tf.position.y, Game.s.waterY - 2, Game.s.waterY + 1);   // afloat
            // The drowning reaches the other player as RPCselfDestruct with "Drowned!" as its
            // second argument.
            Frames.RunUntil(() => bob.Client.All("rpc").Any(r => (string)r["methodName"] == "RPCselfDestruct" && (string)r["args"][1] == "Drowned!"), "Drowned!");
            Frames.RunUntil(() => tank.isAlive && tank.tf.position.y > 0, "the respawn on the island", 10);
        }

        [Fact]
        public void M5_AimAndFire_TheTurretFollowsAndRecoils_AmmoOnTheHud_TheOtherPlayerSeesTheShots()
        {
            using var run = new GameRun();
            SecondPlayer bob = Duel(run);
            Player client = Game.s.client;
            mgGun gun = client.curEntity.gun;
            Player remote = Game.s.getPlayerWithPhotonID(bob.ViewId);
            run.Reach("Military Base", "tankoff-game");

            // The fire counter keeps running across the whole run, so shots are counted from this
            // snapshot.
            int fired = mgProjectile.qaFireCount;
            FireAt(remote.curEntity.tf, () => mgProjectile.qaFireCount >= fired + 3, "three shots");
            // The turret is taken as the fire point's grandparent, so a change in the gun's
            // hierarchy breaks the facing check.
            Transform tip = gun.firePoint, turret = tip.parent.parent;
            Assert.True(tip.localPosition.z < 3, "the gun tip recoiled");
            // Flattened to y 0, so only the turret's yaw is compared and the aim's pitch is
            // ignored.
            Vector3 toAim = gun.aimPos - turret.position;
            Assert.True(Vector3.Angle(turret.forward, new Vector3(toAim.x, 0, toAim.z)) < 10, "the turret faces the aim");
            // The HUD shows the clip at once. The page gets it later, hence the wait below.
            Assert.Equal(gun.weaponLauncher.cAmmo.ToString(), CanvasGame.s.ammoTxt.text);
            Frames.RunUntil(() => (string)run.Page["tankoff-game", "game.ammo"] == gun.weaponLauncher.cAmmo.ToString(), "the ammo on the page");

            // the other player's game shows the shots: RPCshowFireAim from the client's tank, with its aim and direction
            Frames.RunUntil(() => bob.Client.All("rpc").Count(r => (string)r["methodName"] == "RPCshowFireAim") >= 3, "Bob seeing the shots");
            // The latest RPCshowFireAim. Its first argument is the shooter's view id.
            JArray args = (JArray)bob.Client.All("rpc").Last(r => (string)r["methodName"] == "RPCshowFireAim")["args"];
            Assert.Equal(client.photonID, (int)args[0]);

            // the clip runs out: the next pull of the trigger reloads, then it is full again (on the HUD too)
            float emptied = float.MaxValue;
            // emptied keeps the first time the clip read 0. Until then it is float.MaxValue, and
            // MaxValue + 0.5 never passes, so the trigger stays held half a second on the empty
            // clip. Example: empty at t = 12.3 s, firing stops after 12.8 s.
            FireAt(remote.curEntity.tf, () => Time.time > (emptied = gun.weaponLauncher.cAmmo == 0 ? Mathf.Min(emptied, Time.time) : emptied) + 0.5f, "an empty clip");
            Frames.RunUntil(() => gun.weaponLauncher.cAmmo == 10 && CanvasGame.s.ammoTxt.text == "10", "the reload");

            // Bob fires: his tank here shows the shot (a shell that hurts nobody, his turret recoiling)
            fired = mgProjectile.qaFireCount;
            Vector3 bobAim = client.curEntity.tf.position;
            // With "Others", only the other games run it. The arguments are the shooter's view id,
            // the aim point and a unit direction from Bob's muzzle.
            bob.Rpc("RPCshowFireAim", "Others", bob.ViewId, bobAim, (bobAim - remote.curEntity.gun.firePoint.position).normalized);
            Frames.RunUntil(() => mgProjectile.qaFireCount > fired, "Bob's shot shown");
            Assert.True(remote.curEntity.gun.firePoint.localPosition.z < 3, "Bob's gun recoiled");
            // Exact equality: the aim point is kept as sent.
            Assert.Equal(bobAim, remote.curEntity.gun.aimPos);
        }
    
        [Fact]
        public void M6_AHitHurtsOnTheVictimsSide_TheKillIsCreditedWithXp_TheDeadTankComesBackAtASpawnPoint()
        {
            using var run = new GameRun();
            SecondPlayer bob = Duel(run);
            Player client = Game.s.client;
            Player remote = Game.s.getPlayerWithPhotonID(bob.ViewId);

            // the client's shell hits Bob: the damage goes to Bob's game, which applies it and tells everybody the new health
            FireAt(remote.curEntity.tf, () => bob.Client.All("rpc").Any(r => (string)r["methodName"] == "RPCdoDamage"), "a hit on Bob");
            // Arguments are the attacker's view id, the victim's view id, then the health change,
            // which is negative for damage.
            JArray hit = (JArray)bob.Client.All("rpc").First(r => (string)r["methodName"] == "RPCdoDamage")["args"];
            Assert.Equal(new[] { client.photonID, bob.ViewId }, new[] { (int)hit[0], (int)hit[1] });
            Assert.Equal(-10f, (float)hit[2]);
            // The shooter's game does not apply its own hit. Bob's game, as the victim's, applies
            // it and sends the result.
            Assert.Equal(100f, remote.curEntity.health);   // not applied here: Bob's side does it
            bob.Rpc("RPCnewHealth", "Others", bob.ViewId, 90f);
            Frames.RunUntil(() => remote.curEntity.health == 90f, "Bob's new health");

            // Bob's game announces its death by the client's hand: his tank blows up here, the kill and XP are the client's
            bob.Rpc("RPCnewHealth", "Others", bob.ViewId, 0f);
            bob.Rpc("RPCnewKill", "Others", client.photonID, bob.ViewId);
            Frames.RunUntil(() => client.killsWon == 1, "the kill credit");
            Assert.False(remote.curEntity.isAlive);
            Assert.Equal(1, Game.s.teamRedKills);
            Assert.True(client.xpEarned >= 10, "XP for the kill: " + client.xpEarned);
            Assert.StartsWith("+", CanvasGame.s.tXPmsg.text);

            // Bob's shells hit the client: its game applies them, tells the others, and at 0 HP announces the kill
            PlayerEntity tank = client.curEntity;
            Vector3 wreck = tank.tf.position;
            // Two hits of −60 take health 100 → 40 → −20, crossing 0 on the second. The broadcast
            // 40 is checked below.
            bob.Rpc("RPCdoDamage", "Others", bob.ViewId, client.photonID, -60f, Vector3.up, (int)PlayerEntity.InjuryCause.Projectile);
            Frames.RunUntil(() => tank.health <= 40f, "the client hit");
            // Puts 0.1 s between the two hits.
            GameRun.Play(0.1);
            bob.Rpc("RPCdoDamage", "Others", bob.ViewId, client.photonID, -60f, Vector3.up, (int)PlayerEntity.InjuryCause.Projectile);
            Frames.RunUntil(() => bob.Client.All("rpc").Any(r => (string)r["methodName"] == "RPCnewKill"), "the client's death announced");
            JArray kill = (JArray)bob.Client.All("rpc").Last(r => (string)r["methodName"] == "RPCnewKill")["args"];
            // Same order as RPCnewKill above: killer, then victim.
            Assert.Equal(new[] { bob.ViewId, client.photonID }, new[] { (int)kill[0], (int)kill[1] });
            Assert.Contains(bob.Client.All("rpc"), r => (string)r["methodName"] == "RPCnewHealth" && (int)r["args"][0] == client.photonID && (float)r["args"][1] == 40f);
            Assert.False(tank.isAlive);
            Assert.Equal(1, client.deathsDone);

            // after the respawn delay it comes back whole, at the nearest spawn point far enough from its wreck
            Frames.RunUntil(() => tank.isAlive, "the respawn", 10);
            Assert.Equal(100f, tank.health);
            // The spawn point nearest the respawned tank must be within 1 m of it, and farther
            // than carMinRespawnDist from the wreck.
            Transform spawn = GameManager.s.spawnsParent.Cast<Transform>().OrderBy(t => Vector3.Distance(t.position, tank.tf.position)).First();
            Assert.True(Vector3.Distance(spawn.position, tank.tf.position) < 1 && Vector3.Distance(wreck, tank.tf.position) > GameData.s.settings.carMinRespawnDist);
        }
    
        [Fact]
        public void M6_OfflineTheKillIsCreditedToo_TheNoOpProviderRunsRpcsForAllHereAsPunsOfflineMode()
        {
            using var run = new GameRun();
            run.Php.ColyseusEndpoint = "";   // no room server: the training match plays offline
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            run.Page.Command("tankoff-lobby", "start-training");
            Frames.RunUntil(() => Game.s != null && Game.s.hasClient && Game.s.gameState == GameState.Battle && BotManager.s.bots.Count == 5, "the offline battle");
            Player client = Game.s.client;
            // An enemy target, so the kill counts for the client.
            Player target = BotManager.s.bots.First(b => b.isEnemy);
            foreach (Player bot in BotManager.s.bots)   // the bots hold still, out of the line of fire but for the target
            {
                bot.curEntity.botBrain.enabled = false;
                // The target is 85 m ahead on z and the rest 60 m to the side. With their brains
                // off they stay put.
                bot.curEntity.tf.position = client.curEntity.tf.position + (bot == target ? new Vector3(0, 0, 85) : new Vector3(60, 0, 0));
            }
            FireAt(target.curEntity.tf, () => client.killsWon == 1, "the kill");
            // netOff shows the kill was credited without a room server.
            Assert.True(Game.netOff && !target.curEntity.isAlive && Game.s.teamRedKills == 1 && client.xpEarned > 0);
        }

        [Fact]
        public void M17_TheSoldierOnFoot_FirstAndThirdPerson_AimsWithItsFov_DrivesAJeep_DiesAsARagdoll_AndRespawns_BotSoldiersWalk()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            // Page index 1 maps to car number 2 here.
            run.Page.Command("tankoff-garage", "select-tank", new { index = 1 });   // on foot
            Frames.RunUntil(() => Game.chosenCarNum == 2, "the soldier chosen");
            run.ToBattle("red");
            Frames.RunUntil(() => Game.s.client.photonID > 0, "the client's view id");
            Player client = Game.s.client;
            mgSoldier soldier = client.soldier;

            // the bots are soldiers too: their NavMeshAgents walk them on the NavMesh toward their targets
            var starts = BotManager.s.bots.ToDictionary(b => b, b => b.curEntity.tf.position);
            GameRun.Play(2);
            // |y| under 0.01 keeps them on the ground plane, and more than 4 m in 2 s shows they
            // walked.
            Assert.All(starts, b => Assert.True(b.Key.curEntity is mgSoldier && Mathf.Abs(b.Key.curEntity.tf.position.y) < 0.01f
                && Vector3.Distance(b.Value, b.Key.curEntity.tf.position) > 4, b.Key.nickname + " at " + b.Key.curEntity.tf.position));

            // Bob's joining is what sends the bots away.
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", soldier.tf.position + new Vector3(-200, 0, 0));
            Frames.RunUntil(() => BotManager.s.bots.Count == 0, "the bots gone");

            // inserted on foot: the camera in its head, first person, the way into cars
            Assert.Same(soldier, client.curEntity);
            Assert.False(client.isInCar);
            Assert.NotNull(soldier.GetComponent<Driver>());
            Camera cam = Game.s.cam;
            Assert.Same(soldier.camHolderTF, cam.transform.parent);
            Assert.True(soldier.inFirstPersonMode);
            Vector3 start = soldier.tf.position;
            InputState.SetKey(KeyCode.W, true);
            GameRun.Play(1);
            InputState.SetKey(KeyCode.W, false);
            Assert.InRange(soldier.tf.position.z - start.z, 2, 6);   // walked ahead on the ground
            Assert.InRange(soldier.tf.position.y, -0.01f, 0.01f);

            // the wheel: third person, the camera behind; aiming (right mouse): first person at the rifle's field of view
            InputState.Scroll(new Vector2(0, -1));
            GameRun.Play(0.1);
            Assert.False(soldier.inFirstPersonMode);
            // Negative z in the holder's space is behind it, here more than 2 m back.
            Assert.True(soldier.camHolderTF.InverseTransformPoint(cam.transform.position).z < -2);
            // Saved to check it returns once aiming ends.
            float fov = cam.fieldOfView;
            InputState.SetMouseButton(1, true);
            GameRun.Play(0.1);
            Assert.True(soldier.inFirstPersonMode);
            // The cast requires the soldier's gun controller to be an ArmControllerScript.
            Assert.Equal(((ArmControllerScript)soldier.gun.curGunController).ShootSettings.aimedFOV, cam.fieldOfView);
            int fired = mgProjectile.qaFireCount;
            InputState.SetMouseButton(0, true);
            Frames.RunUntil(() => mgProjectile.qaFireCount > fired, "a rifle shot");
            InputState.SetMouseButton(0, false);
            InputState.SetMouseButton(1, false);
            GameRun.Play(0.1);
            Assert.Equal(fov, cam.fieldOfView);

            // E: into the jeep beside the base, drive it (its OffroadCarController), E: out beside it
            mgCar jeep = CarManager.s.getNearestFreeCar(soldier.tf.position, 10);
            Frames.Press(KeyCode.E);
            Assert.True(client.isInCar);
            Assert.Same(jeep, client.drivingCar);
            // The camera is unparented while driving and goes back to the soldier's holder on
            // leaving.
            Assert.Null(cam.transform.parent);
            Frames.RunUntil(() => bob.Client.All("rpc").Any(r => (string)r["methodName"] == "RPCmasterInsertPlayer"), "the others told");
            Vector3 parked = jeep.tf.position;
            InputState.SetKey(KeyCode.W, true);
            GameRun.Play(1.5);
            InputState.SetKey(KeyCode.W, false);
            Assert.True(Vector3.Distance(parked, jeep.tf.position) > 10, "the jeep drove: " + jeep.tf.position);
            Frames.Press(KeyCode.E);
            Assert.False(client.isInCar);
            Assert.Same(soldier, client.curEntity);
            Assert.True(Vector3.Distance(jeep.tf.position, soldier.tf.position) < 6);
            Assert.Same(soldier.camHolderTF, cam.transform.parent);

            // shot dead: a ragdoll in the team's colour falls where it stood; it comes back at a spawn point
            int ragdolls = Object.FindObjectsOfType<RigAssembly>().Length;
            bob.Rpc("RPCdoDamage", "Others", bob.ViewId, client.photonID, -100f, Vector3.up, (int)PlayerEntity.InjuryCause.Projectile);
            Frames.RunUntil(() => !soldier.isAlive, "the soldier's death");
            GameRun.Play(0.1);
            Assert.Equal(ragdolls + 1, Object.FindObjectsOfType<RigAssembly>().Length);
            Assert.Null(cam.transform.parent);   // the death camera
            Frames.RunUntil(() => soldier.isAlive, "the respawn", 10);
            Assert.Contains(GameManager.s.spawnsParent.Cast<Transform>(), t => Vector3.Distance(t.position, soldier.tf.position) < 1.5f);
            Assert.Same(soldier.camHolderTF, cam.transform.parent);
        }
    }
}
