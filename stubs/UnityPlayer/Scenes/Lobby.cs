// The start: the Lobby scene — the login (phpLogin: version gate, guest/account login), the room list and
// create-room (MainMenu), the forced update (WrongVersionPanel), the lobby chat (SuperChat), and the overlay's lobby bridge beside the UI relay.
// The legacy lobby canvas is blank (the overlay page owns the lobby's screens).
using UnityEngine;
using UnityEngine.UI;
using Zalritor;
using Zalritor.UI;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void Lobby()
        {
            Common();
            Obj<UnityEngine.EventSystems.EventSystem>("EventSystem");
            Transform canvas = Obj<Canvas>("Canvas-Lobby").transform;
            var view = Obj<LegacyLobbyView>("LegacyLobbyView", canvas);
            view.inputField_NewNickname = Obj<InputField>("InputField_NewNickname", view.transform).gameObject;
            Blank(view);
            Blank(Obj<LoginPanel>("LoginPanel", canvas));
            WrongVersionPanel wrongVersion = Blank(Obj<WrongVersionPanel>("WrongVersionPanel", canvas));   // the forced update
            wrongVersion.link = wrongVersion.downloadBtn.gameObject.AddComponent<Zalritor.UI.LinksWebGL.Link>();
            wrongVersion.panelObj.SetActive(false);
            Obj<phpLogin>("phpLogin");
            Obj<MainMenu>("MainMenu");
            Obj<SuperChat>("SuperChat");
            Blank(Obj<WrongVersionPanel>("WrongVersionPanel", canvas));
            Obj<RewardAd>("RewardAd");
            Blank(Obj<DailyEarnXP>("DailyEarnXP", canvas));
            GameObject bridge = UiRelay();
            bridge.AddComponent<LobbyUIBridge>();
            bridge.AddComponent<AudioSource>();
            bridge.AddComponent<UiSfxDirector>();
            bridge.AddComponent<LobbyMusicDirector>().mixer = new UnityEngine.Audio.AudioMixer { name = "LobbyMusic" };
        }
    }
}
