/*
 * Runs social scenarios against an in-process Nakama server that shares an AccountStore with the
 * tests, so a token from IssueSocialToken is what a provider signs in with. SocialWorld owns the
 * server, a booted player and a temporary directory. It turns the provider's callbacks and
 * background refreshes into blocking steps by running frames until a condition holds. The tests
 * cover friend requests and the accepted-friend rule, a refused token followed by a real sign-in,
 * and profile, leaderboard, chat, match allocation and imported friends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TankOff.Backend;
using TankOff.UnityPlayer;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net.Nakama;

namespace TankOff.Tests
{
    /// <summary>S1: the Nakama social provider (007) on the NakamaClient package against the Nakama stand-in, players
    /// signing in with the social tokens the PHP stand-in issues at login (the shared AccountStore).</summary>
    public class SocialTests
    {
        /// <summary>
        /// One per test; Dispose stops the server, clears the static social provider and resets the
        /// engine, so nothing leaks into the next test.
        /// </summary>
        private sealed class SocialWorld : IDisposable
        {
            private readonly TempDir _dir = new TempDir();
            /// <summary>
            /// Shared with the server, so tokens issued here are the ones it accepts.
            /// </summary>
            public readonly AccountStore Accounts = new AccountStore();
            public readonly NakamaServer Server;

            public SocialWorld()
            {
                Server = new NakamaServer(Accounts);
                // Started on a free port; Provider() reads Server.Port to reach it.
                Server.Start(NetSession.FreePort());
                // Boots the player in the temporary directory; the first test checks that this
                // start already sets a NakamaSocialProvider as SocialProvider.Current.
                Frames.BootBare(_dir.Path);
            }

            /// <summary>
            /// Each call makes a separate provider, so several players can be signed in at once.
            /// </summary>
            public NakamaSocialProvider Provider() => new NakamaSocialProvider(new NakamaConfig { Port = Server.Port });

            /// <summary>What the lobby does after a login: signs in with the login's social token, then lists friends.</summary>
            public NakamaSocialProvider SignIn(string login, string nickname)
            {
                // Sign-in counts as done once the first friends snapshot has loaded, and the
                // provider must then be authenticated.
                NakamaSocialProvider p = Provider();
                p.BeginAuth(Accounts.IssueSocialToken(login, nickname).Token, nickname);
                Run(() => p.FriendsSnapshot.Loaded, nickname + "'s sign-in");
                Assert.True(p.IsAuthenticated);
                return p;
            }

            /// <summary>A refresh started after everything before it (a refresh already in flight is waited out first).</summary>
            public List<SocialFriendEntry> Friends(NakamaSocialProvider p)
            {
                // Two rounds: the first may only wait out a refresh already in flight, while the
                // second surely started after every earlier action. Each round waits for a new
                // snapshot object, so a refresh must replace the snapshot.
                for (int round = 0; round < 2; round++)
                {
                    SocialFriendsSnapshot before = p.FriendsSnapshot;
                    p.RefreshFriends();
                    Run(() => p.FriendsSnapshot != before, "a friends refresh");
                }
                return p.FriendsSnapshot.Friends;
            }

            /// <summary>
            /// Turns a callback action into a blocking call: the callback stores the result and
            /// frames run until it arrives; a null result would never end the wait.
            /// </summary>
            public SocialActionResult Act(Action<Action<SocialActionResult>> action)
            {
                SocialActionResult result = null;
                action(r => result = r);
                Run(() => result != null, "the action's result");
                return result;
            }

            /// <summary>
            /// Runs frames until done returns true; what names the wait.
            /// </summary>
            public void Run(Func<bool> done, string what) => Frames.RunUntil(done, what);

            public void Dispose()
            {
                // The server goes first, then the static provider and the engine state, and the
                // directory last.
                Server.Dispose();
                SocialProvider.Current = null;
                Engine.Reset();
                _dir.Dispose();
            }
        }

        [Fact]
        public void S1_TwoPlayersSignInAndOnlyAcceptedFriendsMessageOrInvite()
        {
            using var w = new SocialWorld();
            Assert.IsType<NakamaSocialProvider>(SocialProvider.Current); // the start turns Net/UseNakamaSocial on
            NakamaSocialProvider alice = w.SignIn("alice", "Alice"), bob = w.SignIn("bob", "Bob");
            string aliceId = alice.Session.UserId, bobId = bob.Session.UserId;
            Assert.Equal("Bob", bob.Session.DisplayName);

            // Adds by display name, with no user id.
            Assert.Equal("Friend request sent", w.Act(r => alice.AddFriend(null, "Bob", r)).Message);
            Assert.Empty(w.Friends(alice)); // invite sent and invite received are not friends yet
            Assert.Empty(w.Friends(bob));
            Assert.Equal("accepted-friend-required", w.Act(r => alice.SendDirectMessage(bobId, "hi", r)).Error);
            // The second player adding the first by user id accepts the pending request.
            Assert.True(w.Act(r => bob.AddFriend(aliceId, null, r)).Ok);
            Assert.Equal(aliceId, Assert.Single(w.Friends(bob)).UserId); // (the lobby tests B5-B7 befriend, see rooms, message and invite through the page)

            Assert.Equal("Friend removed", w.Act(r => alice.RemoveFriend(bobId, null, r)).Message);
            // Removal by one side empties the other side's list too.
            Assert.Empty(w.Friends(bob));
            // After removal, invites are refused with the same error as direct messages.
            Assert.Equal("accepted-friend-required", w.Act(r => bob.InviteFriendToRoom(aliceId, "room-7", "Desert", r)).Error);
        }

        [Fact]
        public void S1_AForgedTokenLeavesTheProviderSignedOutAndItSignsInWithTheNextRealOne()
        {
            using var w = new SocialWorld();
            NakamaSocialProvider p = w.Provider();
            // A token the account store never issued.
            p.BeginAuth("never-issued", "Mallory");
            // A refused sign-in still marks the snapshot loaded, so this wait ends.
            w.Run(() => p.FriendsSnapshot.Loaded, "the refused sign-in");
            Assert.False(p.IsAuthenticated);
            // The refusal surfaces only as this general error.
            Assert.Equal("Nakama unavailable", p.FriendsSnapshot.Error);

            // The same provider object signs in again, now with an issued token.
            p.BeginAuth(w.Accounts.IssueSocialToken("mallory", "Mallory").Token, "Mallory");
            // Waits for all three, so the error left by the first attempt must be cleared.
            w.Run(() => p.IsAuthenticated && p.FriendsSnapshot.Error == null && p.FriendsSnapshot.Loaded, "the second sign-in");
            Assert.Equal("Mallory", p.Session.DisplayName);
        }

        [Fact]
        public void S1_ProfileLeaderboardChatMatchAllocationAndImportedFriends()
        {
            using var w = new SocialWorld();
            // Signs in and ends the session, so this login has an account but is offline when
            // imported below.
            w.SignIn("carol", "Carol").EndAuth();
            NakamaSocialProvider alice = w.SignIn("alice", "Alice"), bob = w.SignIn("bob", "Bob");
            string aliceId = alice.Session.UserId;

            alice.UpdateProfileField("bio", "tank ace");
            SocialProfile profile = null;
            bool fetching = false;
            // Fetches only when no fetch is in flight, and polls until the raw metadata holds the
            // new bio, so a fetch that ran before the update just leads to another one.
            w.Run(() =>
            {
                if (!fetching) { fetching = true; alice.FetchProfile(p => { profile = p; fetching = false; }); }
                return profile != null && profile.Metadata["raw"].Contains("tank ace");
            }, "the updated profile");
            JObject raw = JObject.Parse(profile.Metadata["raw"]);
            Assert.Equal((aliceId, "Alice", "tank ace", "Alice"), (profile.UserId, profile.DisplayName, (string)raw["bio"], (string)raw["displayName"]));

            alice.SubmitScore("xp", 40);
            alice.SubmitScore("xp", 2, new Dictionary<string, string> { ["map"] = "Desert" });
            // The board adds submissions: 40 plus 2 gives 42.
            w.Run(() => w.Server.LeaderboardScore("xp", aliceId) == 42, "both score deltas on the board");

            var bobChat = new List<ChatMessage>();
            bob.OnChatMessage += bobChat.Add;
            alice.SendChat("gg");
            w.Run(() => bobChat.Count == 1, "Alice's chat line");
            Assert.Equal((aliceId, "Alice", "2...tankoff"), (bobChat[0].SenderId, bobChat[0].SenderName, bobChat[0].Channel));
            Assert.Equal("gg", bobChat[0].Text);   // sent wrapped in {"message":…}, shown as typed

            // A separate flag, since the callback may deliver null; the assert then requires an
            // allocation.
            bool allocated = false;
            MatchAllocation allocation = null;
            alice.AllocateMatch("ctf", a => { allocation = a; allocated = true; });
            w.Run(() => allocated, "the match allocation");
            Assert.NotNull(allocation);

            // Three logins plus a second list holding "bob"; of these only "carol" ends up a
            // friend.
            alice.SyncImportedFriends(new[] { "carol", "dave", "bob" }, new[] { "bob" });
            w.Run(() => alice.FriendsSnapshot.Friends.Count == 1, "the imported friend");
            Assert.Equal("Carol", alice.FriendsSnapshot.Friends[0].Nickname);
            // That login ended its session earlier, so it shows offline.
            Assert.Equal("offline", alice.FriendsSnapshot.Friends[0].Status);
        }
    }
}
