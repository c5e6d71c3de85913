// The start: the Lobby scene — the login (phpLogin: version gate, guest/account login), the room list and
// create-room (MainMenu), the forced update (WrongVersionPanel), the lobby chat (SuperChat), and the overlay's lobby bridge beside the UI relay.
// The legacy lobby canvas is blank (the overlay page owns the lobby's screens).
using System.Linq;
using System.Reflection;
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
            view.roomBtnPrefab = Prefabs.RoomBtn;
            view.leaderBtnPrefab = Prefabs.LeaderBtn;
            Blank(view);
            var levels = view.panel_createRoom.AddComponent<ReqLevelInput>();   // the create-room panel's level fields
            foreach (bool min in new[] { true, false })
            {
                InputField field = Obj<InputField>(min ? "InputField_MinLevel" : "InputField_MaxLevel", view.panel_createRoom.transform);
                field.textComponent = Obj<Text>("Text", field.transform);
                field.onEndEdit.AddListener(_ => { if (min) levels.setRoomMinLevel(field); else levels.setRoomMaxLevel(field); });
            }
            Obj<AudioToggle>("AudioToggle");
            Button mute = Obj<Button>("MuteBtn", canvas);
            mute.targetGraphic = mute.gameObject.AddComponent<Image>();
            // The next line builds Sprites with new, which this stub allows; in Unity a Sprite has
            // no public constructor and comes from Sprite.Create.
            MuteBtn muteBtn = mute.gameObject.AddComponent<MuteBtn>();
            (muteBtn.onSprite, muteBtn.offSprite) = (new Sprite { name = "SoundOn" }, new Sprite { name = "SoundOff" });
            Blank(Obj<LoginPanel>("LoginPanel", canvas));
            WrongVersionPanel wrongVersion = Blank(Obj<WrongVersionPanel>("WrongVersionPanel", canvas));   // the forced update
            wrongVersion.link = wrongVersion.downloadBtn.gameObject.AddComponent<Zalritor.UI.LinksWebGL.Link>();
            wrongVersion.panelObj.SetActive(false);
            var php = Obj<phpLogin>("phpLogin");
            Obj<MainMenu>("MainMenu");
            var chat = Obj<SuperChat>("SuperChat");
            chat.msgBtnPrefab = Prefabs.MsgBtn;
            chat.msgBtnsParentTF = Obj<Transform>("MsgBtns", canvas);
            Obj<RewardAd>("RewardAd");
            var offer = Blank(Obj<DailyEarnXP>("DailyEarnXP", canvas));   // the portal build's reward offer: an ad for XP once per long absence
            php.OnBecameLogged.AddListener(() => offer.SendMessage("checkOffer"));   // the inspector's call on each login
            GameObject bridge = UiRelay();
            bridge.AddComponent<LobbyUIBridge>();
            bridge.AddComponent<AudioSource>();
            var cues = bridge.AddComponent<UiSfxDirector>();
            foreach (FieldInfo f in typeof(UiSfxDirector).GetFields().Where(f => f.FieldType == typeof(AudioClip)))
                f.SetValue(cues, new AudioClip { name = f.Name });   // blank clips named after their cue
            bridge.AddComponent<LobbyMusicDirector>().mixer = new UnityEngine.Audio.AudioMixer { name = "LobbyMusic" };
        }
    }
}
