// The QA example: does the part of Telsalin's QA harness (not in the repository) in the running game. It starts the
// game as the player does (stubs/UnityPlayer's Program: the same options, boot, scenes and typed window input) and
// takes two typed lines more, run on the main thread at the start of the next frame: `cheat <id>` runs
// CheatHost.Current.Invoke(id) (004's CheatRegistry, installed at launch by TelsalinHostBootstrap) and prints its
// answer as one line of JSON; `cheats` prints KnownCheats(). Every other line is the window's, as in the player.
using System;
using Newtonsoft.Json;
using Telsalin.Core.QA;
using UnityEngine.StandIn;

namespace TankOff.Examples
{
    public static class QaExample
    {
        public static int Main(string[] args)
        {
            TypedInput.AddLine("cheats", _ => Console.WriteLine(JsonConvert.SerializeObject(CheatHost.Current.KnownCheats())));
            TypedInput.AddLine("cheat", id => Console.WriteLine(Answer(id)));
            return TankOff.UnityPlayer.Program.Main(args);
        }

        /// <summary>The cheat's answer as one line of JSON ("null" for an id the registry doesn't know).</summary>
        public static string Answer(string id) => JsonConvert.SerializeObject(CheatHost.Current.Invoke(id));
    }
}
