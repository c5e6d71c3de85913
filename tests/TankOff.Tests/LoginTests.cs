/*
 * Drives the game's sign-in and version check against the PHP API server and room server that run
 * in the test process, then checks the overlay page state, the panels and the records on the PHP
 * server. Each test builds a disposable GameRun and sets the PHP server's replies first: newest
 * version, inform message, accounts or download zip. It then reaches the Lobby and pumps frames
 * with Frames.RunUntil until a condition holds. The updater tests also set the static
 * ForcedUpdateController fields before the Lobby loads. Some tests read or reset static game state
 * such as phpLogin.lockForms, phpLogin.disconnectCause, Game.login and Engine.QuitRequested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TankOff.Backend;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zalritor;
using Zalritor.Net;
using Zalritor.Net.Colyseus;

namespace TankOff.Tests
{
    /// <summary>L1–L7: the sign-in jobs from the start (the Lobby's phpLogin, LoginPanel and WrongVersionPanel) against
    /// the servers in process, driven through the overlay page.</summary>
    public class LoginTests
    {
        /// <summary>
        /// Reads one key of the lobby page's state as a string; a value of another type makes the
        /// cast throw, and a missing one comes back null.
        /// </summary>
        private static string Lobby(GameRun run, string key) => (string)run.Page["tankoff-lobby", key];

        [Fact]
        public void L1_TheVersionGateInstallsTheColyseusProviderAndTheLoopConnects()
        {
            using var run = new GameRun();
            run.Reach("Lobby", "tankoff-lobby");
            // The room server's provider must be installed and the connection up at the same time.
            // That only happens once the version gate has passed.
            Frames.RunUntil(() => NetworkProvider.Current is ColyseusProvider && PhotonNetwork.connected, "the room server's provider, connected");
            // The room server's address is stored in a StringVar resource, and it must match the
            // port of this run's room server.
            Assert.Equal("http://127.0.0.1:" + run.Colyseus.Port, Resources.Load<Zalritor.SOA.StringVar>("Net/ZalritorRtEndpoint").Value);
        }

        [Fact]
        public void L1_AnOutdatedClientDownloadsTheBuildAndHandsItToTheUpdaterBesideTheGame()
        {
            using var run = new GameRun();
            // the newest build: a zip whose files overlay the game's folder
            string content = Directory.CreateDirectory(run.Dir.File("build")).FullName;
            File.WriteAllText(Path.Combine(content, "version.txt"), "103");
            // The assignment inside the argument points the PHP server's download at the zip and
            // creates the zip there. The zip holds a version.txt of "103", which overwrites the
            // install's "102" once the update is applied.
            ZipFile.CreateFromDirectory(content, run.Php.DownloadZip = run.Dir.File("TankOff-103.zip"));
            run.Php.NewestVersion = 103;
            // the game's folder: the updater beside a harmless game that notes its relaunch; a game process that has exited
            string install = Directory.CreateDirectory(run.Dir.File("install")).FullName;
            // The updater's files are copied from the test output folder, which puts the updater
            // beside the game.
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "TankOffUpdater*"))
                File.Copy(f, Path.Combine(install, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(install, "version.txt"), "102");
            // When run, the script writes relaunched.txt into its own folder, so that file proves
            // the game was relaunched.
            File.WriteAllText(Path.Combine(install, "game.sh"), "#!/bin/sh\necho relaunched > \"$(dirname \"$0\")/relaunched.txt\"\n");
            // The script needs the execute bit to be started as the game executable.
            File.SetUnixFileMode(Path.Combine(install, "game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using Process exited = Process.Start("true");
            // The pid of a process that has already exited is handed over as the game's pid.
            exited.WaitForExit();
            ForcedUpdateController.InstallDir = install;
            ForcedUpdateController.GamePid = exited.Id;
            ForcedUpdateController.GameExe = "game.sh";
            var progress = new List<string>();
            // Collects every status string reported during the update, in the order it is
            // reported.
            ForcedUpdateController.OnProgress += (state, p, status) => progress.Add(status);

            run.Reach("Lobby", "tankoff-lobby");
            // The download and hand-off run in frames; the game asks to quit once the updater has
            // been started.
            Frames.RunUntil(() => Engine.QuitRequested, "the game quitting for the updater");
            Assert.True(WrongVersionPanel.s.panelObj.activeSelf);
            // A fill of 1 means the progress bar is full.
            Assert.Equal(1f, WrongVersionPanel.s.progressFill.fillAmount);
            Assert.Equal("Restarting...", WrongVersionPanel.s.progressTxt.text);
            Assert.StartsWith("Downloading version 103...", progress.First());
            Assert.Contains("Installing version 103 (you are on 102)...", progress);
            // The page hears of the required update separately, so the test waits for that as
            // well.
            Frames.RunUntil(() => (bool?)run.Page["tankoff-lobby", "auth.versionGate.required"] == true, "the page told of the update");
            // The room server must not be left connected once an update is required.
            Assert.False(NetworkProvider.Current is ColyseusProvider && PhotonNetwork.connected);

            var clock = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(install, "relaunched.txt")) && clock.Elapsed.TotalSeconds < 20) System.Threading.Thread.Sleep(100);
            // "103" here shows that the zip's files overlaid the install folder.
            Assert.Equal("103", File.ReadAllText(Path.Combine(install, "version.txt")));
            Assert.True(File.Exists(Path.Combine(install, "relaunched.txt")));
        }

        [Fact]
        public void WithoutTheUpdaterTheWrongVersionPanelOffersTheDownloadAndItsButtonQuits()
        {
            using var run = new GameRun();
            run.Php.NewestVersion = 103;
            ZipFile.CreateFromDirectory(Directory.CreateDirectory(run.Dir.File("build")).FullName, run.Php.DownloadZip = run.Dir.File("TankOff-103.zip"));
            // No updater files are copied into this folder, which makes the panel offer a manual
            // download.
            ForcedUpdateController.InstallDir = Directory.CreateDirectory(run.Dir.File("install")).FullName;   // no updater beside the game
            run.Reach("Lobby", "tankoff-lobby");
            Frames.RunUntil(() => WrongVersionPanel.s.panelObj.activeSelf, "the wrong-version panel");
            // The "102" is the running build's version, while the offered build is the server's
            // 103.
            Assert.Equal("A required update is available.\nYou are on version: 102", WrongVersionPanel.s.infoTxt.text);
            Button download = WrongVersionPanel.s.downloadBtn;
            Assert.Equal("Download v103", download.GetComponentInChildren<Text>().text);
            // The link is the PHP server's URL plus download/ and the zip's file name.
            Assert.Equal(run.Php.Url + "download/TankOff-103.zip", WrongVersionPanel.s.link.url);

            WrongVersionPanel.s.link.OnPointerClick(null);   // the click: the page opens, the game quits half a second later
            download.onClick.Invoke();
            // Single requires that the link click and the button together opened exactly one URL.
            Assert.Equal(run.Php.Url + "download/TankOff-103.zip", Engine.OpenedUrls.Single());
            Frames.RunUntil(() => Engine.QuitRequested, "the game quitting");
        }

        [Fact]
        public void TheInSessionRecheckFindsABuildReleasedAfterTheLogin()
        {
            using var run = new GameRun();
            // The start time is taken at the moment the Lobby scene is active, before the page is
            // reached.
            Frames.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Lobby", "the Lobby");
            float loaded = Time.time;   // the version gate is asked from here on
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            // No download zip is set, so the re-check can only flag the update on the page.
            run.Php.NewestVersion = 103;   // released while playing (no download: nothing to hand the updater)
            // Right after the bump, the flag is still false, so the re-check is not immediate.
            Assert.False((bool)run.Page["tankoff-lobby", "auth.versionGate.required"]);
            // Time.time then advances six times faster per real second, so the 60-second interval
            // passes in about ten real seconds.
            Time.timeScale = 6;   // the minute goes by faster
            Frames.RunUntil(() => (bool)run.Page["tankoff-lobby", "auth.versionGate.required"], "the re-check a minute on");
            // More than 60 seconds of game time since the Lobby loaded confirms that the re-check
            // came after the interval, not from the first check.
            Assert.True(Time.time - loaded > 60);
            Assert.Equal(103, (int)run.Page["tankoff-lobby", "auth.versionGate"]["newestVersion"]);
        }

        [Fact]
        public void L1_AnInformReplyShowsItsMessage()
        {
            using var run = new GameRun();
            run.Php.Inform = "Servers are down for maintenance.";
            run.Reach("Lobby", "tankoff-lobby");
            Frames.RunUntil(() => Lobby(run, "auth.formText") == "Servers are down for maintenance.", "the message on the page");
            // One more second of play shows that the message stays and the phase stays login; the
            // inform reply does not let the player in.
            GameRun.Play(1);
            Assert.Equal("Servers are down for maintenance.", Lobby(run, "auth.formText"));
            Assert.Equal("Servers are down for maintenance.", LoginPanel.s.txtInfo.text);
            Assert.Equal("login", Lobby(run, "phase"));
        }

        [Fact]
        public void L4_AFirstLaunchPlaysAsAGuestNamedNoobOnTheAccountOfItsIp()
        {
            using var run = new GameRun();
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            Assert.True((bool)run.Page["tankoff-lobby", "auth.isGuest"]);
            PhpApiServer.Account account = run.Php.FindAccount("127.0.0.1");
            // Example of a matching name: "Noob 4821". The pattern requires exactly four digits.
            Assert.Matches("^Noob [0-9]{4}$", account.Nickname);
            Assert.Equal(account.Nickname, Lobby(run, "player.nickname"));
            // A guest has an empty login.
            Assert.Equal("", Lobby(run, "player.login"));
        }

        /// <summary>The lobby reached with the login form shown and the room server connected (no login yet).</summary>
        private static void LoginForm(GameRun run)
        {
            run.Reach("Lobby", "tankoff-lobby");
            // The welcome text marks the login form as shown, and the room connection must also be
            // up before the test sends a login.
            Frames.RunUntil(() => PhotonNetwork.connected && Lobby(run, "auth.formText") == "Welcome to TankOff !", "the login form");
        }

        [Fact]
        public void L2_AnAccountLogsInWithItsStatsAndRankAndAWrongPasswordSaysSo()
        {
            // The saved login prefills the form's login field.
            using var run = new GameRun(savedLogin: "alice");
            run.Php.Add(new PhpApiServer.Account { Login = "alice", Password = "secret1", Nickname = "Alice", Xp = 2500, Kills = 12, Deaths = 4, Flags = 3 });
            run.Php.Add(new PhpApiServer.Account { Login = "bob", Password = "secret2", Nickname = "Bob", Xp = 9000 });
            LoginForm(run);

            run.Page.Command("tankoff-lobby", "login", new { username = "alice", password = "wrong12" });
            // A wrong password keeps the player on the login form.
            Frames.RunUntil(() => Lobby(run, "auth.formText") == "PROBLEM!\nYour Login or Password is wrong!", "the wrong password message");
            Assert.Equal("login", Lobby(run, "phase"));

            run.Page.Command("tankoff-lobby", "login", new { username = "alice", password = "secret1" });
            run.Lobby();
            // The rank comes in after the login. With the other account at 9000 XP and this one at
            // 2500, the rank expected is 2.
            Frames.RunUntil(() => Lobby(run, "player.rank") == "2", "the rank");
            Assert.Equal("Alice", Lobby(run, "player.nickname"));
            Assert.Equal("alice", Lobby(run, "player.login"));
            Assert.Equal("2500", Lobby(run, "player.xp"));
            // The level comes from the game's own formula, so the test does not depend on its
            // curve.
            int level = Game.calcLevel(2500);
            Assert.Equal(level.ToString(), Lobby(run, "player.level"));
            // Worked example: if the level is 3, then 3*4/2 = 6, giving startCash + 6 *
            // bucksPerLevel. level*(level+1) is always even, so the integer division is exact.
            Assert.Equal((GameData.s.settings.startCash + level * (level + 1) / 2 * GameData.s.settings.bucksPerLevel).ToString(), Lobby(run, "player.motorBucks"));
            Assert.Equal("12", Lobby(run, "player.kills"));
            Assert.Equal("3", Lobby(run, "player.flagsCaptured"));
            Assert.True((bool)run.Page["tankoff-lobby", "auth.isRegistered"]);
            Assert.Equal("alice", Game.login);
        }

        [Fact]
        public void L3_ANewAccountIsMadeAndATakenNicknameSaysSo()
        {
            using var run = new GameRun(savedLogin: "alice");
            run.Php.Add(new PhpApiServer.Account { Login = "alice", Password = "secret1", Nickname = "Alice" });
            LoginForm(run);

            run.Page.Command("tankoff-lobby", "register", new { username = "carol", password = "secret3", nickname = "alice" });
            // The requested nickname collides with the existing account, so no account for carol
            // may be created.
            Frames.RunUntil(() => Lobby(run, "auth.formText") == "PROBLEM!\nNickname \"alice\" already exists!\n(Please choose another)", "the taken nickname");
            Assert.Null(run.Php.FindAccount("carol"));

            run.Page.Command("tankoff-lobby", "register", new { username = "carol", password = "secret3", nickname = "Carol" });
            run.Lobby();
            Assert.Equal("Carol", run.Php.FindAccount("carol").Nickname);
            Assert.Equal("secret3", run.Php.FindAccount("carol").Password);
            // A successful registration replaces the saved login with the new one.
            Assert.Equal("carol", PlayerPrefs.GetString("savedLogin"));
            Assert.True((bool)run.Page["tankoff-lobby", "auth.isRegistered"]);
        }

        [Fact]
        public void L5_TheCountryFlagIsSavedOnTheAccountAndTheNicknameEditFollowsThePolicy()
        {
            using var run = new GameRun();
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();

            run.Page.Command("tankoff-lobby", "edit-nickname", new { value = "Al" });   // padded to three characters
            Frames.RunUntil(() => Lobby(run, "player.nickname") == "-Al-", "the new nickname");
            Assert.Equal("-Al-", PlayerPrefs.GetString("nickname"));
            run.Page.Command("tankoff-lobby", "edit-nickname", new { value = "zalritor" });   // a staff name is refused

            run.Page.Command("tankoff-lobby", "choose-flag", new { code = "DE" });   // (handled after the refused name)
            Frames.RunUntil(() => run.Php.FindAccount("127.0.0.1").CountryCode == "DE" && Lobby(run, "player.flag") == "DE", "the flag saved");
            Assert.Equal(("-Al-", "-Al-"), (Lobby(run, "player.nickname"), PlayerPrefs.GetString("nickname")));
        }

        [Fact]
        public void L6_LoggingOutShowsTheLoginFormForTheSavedAccount()
        {
            using var run = new GameRun(savedLogin: "alice");
            run.Php.Add(new PhpApiServer.Account { Login = "alice", Password = "secret1", Nickname = "Alice" });
            LoginForm(run);
            run.Page.Command("tankoff-lobby", "login", new { username = "alice", password = "secret1" });
            run.Lobby();

            run.Page.Command("tankoff-lobby", "logout");
            // the page can hear of the phase before the frame in which the login panel shows itself
            Frames.RunUntil(() => Lobby(run, "phase") == "login" && LoginPanel.s.gameObject.activeSelf, "the login form");
            Assert.False((bool)run.Page["tankoff-lobby", "auth.logged"]);
            // After logout, the form's login field is filled with the saved login again.
            Assert.Equal("alice", LoginPanel.s.inputLogin.text);
            Assert.Equal("", Game.login);
        }

        [Fact]
        public void AGuestWhoLogsOutStaysOutAndCanMakeAnAccount()
        {
            using var run = new GameRun();
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();

            run.Page.Command("tankoff-lobby", "create-account");
            // create-account logs the guest out and opens the new-account form.
            Frames.RunUntil(() => Lobby(run, "phase") == "login" && (bool)run.Page["tankoff-lobby", "auth.showNewAccountForm"], "the new-account form");
            // Three seconds of play show that a guest who logged out is not signed back in as a
            // guest.
            GameRun.Play(3);
            Assert.Equal("login", Lobby(run, "phase"));
            run.Page.Command("tankoff-lobby", "register", new { username = "dave", password = "secret4", nickname = "Dave" });
            run.Lobby();
            Assert.False((bool)run.Page["tankoff-lobby", "auth.isGuest"]);
            Assert.Equal("Dave", run.Php.FindAccount("dave").Nickname);
        }

        [Fact]
        public void TheLegacyLoginPanelRefusesShortPasswordsUnknownLoginsAndBannedAccounts()
        {
            using var run = new GameRun(savedLogin: "erin");
            run.Php.Add(new PhpApiServer.Account { Login = "erin", Password = "secret5", Nickname = "Erin" });
            run.Php.Add(new PhpApiServer.Account { Login = "mallory", Password = "secret6", Nickname = "Mallory", Banned = true });
            LoginForm(run);
            LoginPanel panel = LoginPanel.s;
            // Types a login and a password into the panel. It runs one frame so phpLogin reads the
            // fields, clicks the login button, then waits for the expected form text.
            void Submit(string login, string password, string says)
            {
                panel.inputLogin.text = login;
                panel.inputPass.text = password;
                Engine.Frame();   // phpLogin reads the form
                panel.btnLogin.onClick.Invoke();
                Frames.RunUntil(() => Lobby(run, "auth.formText") == says, says);
            }

            // A three-character password is refused before any account lookup.
            Submit("erin", "sec", "Please enter your Password!");
            Submit("nobody", "secret5", "PROBLEM!\nWe cannot find that Login.\nHave you created an account?");
            Submit("mallory", "secret6", "PROBLEM!\nYou have been banned!\nContact: support@studio.example");
            // A ban locks the forms, and the lock has to be cleared by hand before the next login
            // in this run.
            Assert.True(phpLogin.lockForms);
            phpLogin.lockForms = false;   // (a banned player's form stays locked until the game restarts)

            panel.inputLogin.text = "erin";
            panel.inputPass.text = "secret5";
            // As in Submit, phpLogin needs one frame to read the fields before the click.
            Engine.Frame();
            panel.btnLogin.onClick.Invoke();
            run.Lobby();
            Assert.Equal("Erin", Lobby(run, "player.nickname"));
        }

        [Fact]
        public void L7_TheLoopConnectsAfterLoginAndTheLobbyReportsAFailedJoinOfTheMatch()
        {
            using var run = new GameRun();
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            // The room connection comes up once the guest is in the lobby.
            Frames.RunUntil(() => PhotonNetwork.connected, "the connection after login");
            run.Page.Command("tankoff-lobby", "create-room", new { mapIndex = 0 });
            run.Reach("Garage", "tankoff-garage");

            // Disposing the room server makes the match's room creation fail.
            run.Colyseus.Dispose();   // the room server goes away: the match can't create its room
            run.Page.Command("tankoff-garage", "garage-go");
            // The cause is recorded during the match but is not posted yet.
            Frames.RunUntil(() => phpLogin.disconnectCause.Length > 0, "the match's disconnect cause");
            InputState.SetKey(KeyCode.Escape, true);   // Esc, "Quit Match"
            Engine.Frame();
            InputState.SetKey(KeyCode.Escape, false);
            PauseMenuPanel.s.btnLobby.onClick.Invoke();
            // The cause is posted to the PHP server only after returning to the lobby.
            Frames.RunUntil(() => run.Php.Disconnects.Count > 0, "the cause posted from the lobby");
            PhpApiServer.Disconnect report = Assert.Single(run.Php.Disconnects);
            // The report names the failure state, here FailedToConnect with ExceptionOnConnect.
            Assert.Equal("FailedToConnect: ExceptionOnConnect", report.Cause);
            // A guest's report uses the IP as the login.
            Assert.Equal("127.0.0.1", report.Login);
            // The game version is reported with a "PC-" prefix.
            Assert.Equal("PC-" + Game.displayVersion, report.GameVersion);
            // Once posted, the cause is emptied, so it is reported only once.
            Frames.RunUntil(() => phpLogin.disconnectCause == "", "the cause cleared once posted");
        }
    }
}
