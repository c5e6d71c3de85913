using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.StandIn;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>Drives the player's frames until something the test waits for has happened (servers answer in real time, the game
    /// in its own: it gives up only when both clocks are past the timeout, so a loaded machine's slow frames don't fail a test).</summary>
    public static class Frames
    {
        /// <summary>
        /// Each frame first fails on any exception the player logged, so a broken handler stops the
        /// test at once instead of at the timeout.
        /// </summary>
        public static void RunUntil(Func<bool> done, string what, double timeoutSeconds = 20)
        {
            var clock = Stopwatch.StartNew();
            double gameStart = UnityEngine.Time.unscaledTimeAsDouble;
            while (!done())
            {
                Assert.Empty(Engine.Exceptions);
                // The timeout fires only once both the wall clock and the game's unscaled clock
                // are past it. A machine that runs few, slow frames therefore still gets its full
                // game time.
                Assert.True(clock.Elapsed.TotalSeconds < timeoutSeconds || UnityEngine.Time.unscaledTimeAsDouble - gameStart < timeoutSeconds, "timed out waiting for " + what);
                Engine.Frame();
                // Lets real time pass between frames, for servers that answer on their own
                // threads.
                Thread.Sleep(2);
            }
            // Exceptions from the frame that made done() true are checked too.
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>A key pressed for one frame, then released.</summary>
        public static void Press(UnityEngine.KeyCode key)
        {
            InputState.SetKey(key, true);
            Engine.Frame();
            // The release takes its own frame, so the key reads as held for exactly one frame.
            InputState.SetKey(key, false);
            Engine.Frame();
        }

        /// <summary>Boots the start, then leaves its first scene (whose logo intro moves on to the Lobby) for a bare scene of the test's own.</summary>
        public static void BootBare(string dataPath)
        {
            LaunchStatics.Restore();   // a new player process: no statics left by an earlier test (a lobby's null SendMonoMessageTargets)
            TankOff.UnityPlayer.Host.Boot(dataPath);
            Engine.RegisterScene("Test", () => { });
            Engine.LoadScene("Test");
            // Scaled time runs at the rate of real time in the test's scene.
            UnityEngine.Time.timeScale = 1;
        }
    }

    /// <summary>The player's log lines (Debug.Log*, print) from its creation on: the evidence that a command was handled.</summary>
    public sealed class Log : IDisposable
    {
        private readonly List<string> _lines = new List<string>();
        public Log() => UnityEngine.Application.logMessageReceived += OnLog;
        /// <summary>
        /// Last and Count take the same lock, so a read never meets the list in the middle of an
        /// add.
        /// </summary>
        private void OnLog(string text, string stack, UnityEngine.LogType type) { lock (_lines) _lines.Add(text); }
        /// <summary>
        /// No lines are added after Dispose. Lines read before it stay readable.
        /// </summary>
        public void Dispose() => UnityEngine.Application.logMessageReceived -= OnLog;
        /// <summary>
        /// Returns the latest line containing part, or null when none does.
        /// </summary>
        public string Last(string part) { lock (_lines) return _lines.LastOrDefault(l => l.Contains(part)); }
        public int Count(string part) { lock (_lines) return _lines.Count(l => l.Contains(part)); }
    }
}
