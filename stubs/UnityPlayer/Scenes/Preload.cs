// The start: the Preload scene (build index 0) — the logo intro. The camera orbits the planet, the logo comes in,
// then 006's Preload loads the next scene in build order (the Lobby).
using UnityEngine;
using UnityEngine.UI;
using Zalritor;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void Preload()
        {
            Camera cam = Common();
            cam.transform.position = new Vector3(0, 20, -120);
            Obj<Light>("Sunlight");
            Transform planet = Obj("Mars").transform;

            Transform canvas = Obj<Canvas>("Canvas").transform;
            Obj<Text>("Text_LoadProg", canvas);
            GameObject bg = Obj("BG", canvas), logo = Obj("LogoIntro", canvas);

            GameObject go = Obj("Preload");
            go.AddComponent<mgMarsCamOrbit>().planet = planet;
            Zalritor.Preload preload = go.AddComponent<Zalritor.Preload>();
            preload.bgImg = bg;
            preload.logoIntro = logo;
        }
    }
}
