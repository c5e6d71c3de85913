// The start: the Banned scene, loaded by HackOffSpeed after a speed-hack self-report: a notice, nothing to play.
using UnityEngine;
using UnityEngine.UI;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void Banned()
        {
            Common();
            Obj<Text>("Text_Banned", Obj<Canvas>("Canvas").transform).text = "Banned";
        }
    }
}
