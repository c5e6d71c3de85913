// The start: does the Unity player's part for TankOff — boots the engine stand-in with the game
// assembly, runs the [RuntimeInitializeOnLoadMethod] bootstraps in Unity's order, loads the first
// scene and runs the frame loop at 60 frames per second until Application.Quit (or --seconds N), taking the
// window's input as typed lines on standard input (UnityEngine.StandIn.TypedInput).
using System;
using System.Globalization;
using UnityEngine.StandIn;

namespace TankOff.UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            double seconds = 0;
            string productName = null;
            var publisher = Zalritor.Publisher.None;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--seconds" && i + 1 < args.Length && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
                    seconds = s;
                else if (args[i] == "--product-name" && i + 1 < args.Length)
                    productName = args[++i];
                else if (args[i] == "--publisher" && i + 1 < args.Length && Enum.TryParse(args[i + 1], true, out publisher) && Enum.IsDefined(publisher))
                    i++;
                else
                {
                    Console.Error.WriteLine("usage: UnityPlayer [--seconds N] [--product-name NAME] [--publisher " + string.Join("|", Enum.GetNames<Zalritor.Publisher>()) + "]");
                    return 2;
                }
            }
            Host.Boot(productName: productName, publisher: publisher);
            TypedInput.Listen();
            Engine.Run(seconds);
            return 0;
        }
    }
}
