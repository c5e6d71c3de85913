/*
 * Builds a graphics settings panel from the children of two containers: each button under
 * toggleBtnsContainer becomes an on/off setting and each slider under slidersContainer a numeric
 * one, keyed by the child's name. Clicks and slider moves go through TogglePref or
 * ChangeSliderPref into SetPref or SetSliderPref, which save the value to PlayerPrefs through the
 * setter structs, refresh the child "Val" label and apply the setting. Start wires the controls,
 * and AfterStart applies saved values once the optimizer's started event fires. Until the player
 * changes something, toggles read as on and sliders keep their scene values; the first change sets
 * a persisted flag so later sessions read back stored values.
 */
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.UI;
using static mgExtensions;
using System;
using Zalritor.Core.Keys;

namespace Zalritor
{
    public class GraphicsPanel : MonoBehaviour
    {
        /// <summary>
        /// Static instance set in Awake so other scripts can reach the panel, for example to call
        /// GetPref(string).
        /// </summary>
        public static GraphicsPanel s;
        public GameObject panel;

        public Transform toggleBtnsContainer, slidersContainer;

        [Space(20)]
        public List<ToggleBtnSetter> toggleBtns = new List<ToggleBtnSetter>();
        public List<SliderSetter> sliderSetters = new List<SliderSetter>();

        [Header("Sliders")]
        public const string sliderName_SteerSensitivity = "Steer Sensitivity";
        public const string sliderName_MaxFramerate = "Max Framerate";

        public Button btnContinue;

        /// <summary>
        /// True once the player has changed any setting, in this or a previous session via the
        /// "UsedGraphicsPanel" key; while false, the GetPref overloads ignore stored values.
        /// </summary>
        [NonSerialized]
        public bool clientHasUsedGraphicsPanel;

        [NonSerialized]
        public UnityEvent OnClose = new UnityEvent();

        Optimizer optimizer;

        ReflectionProbe[] refProbes;


        #region Panel Stuff

        void Awake()
        {
            s = this;
            btnContinue.onClick.AddListener(() =>
            {
                OnClose.Invoke();
            });
        }

        void Start()
        {
            optimizer = Optimizer.s;

            // ----------------------------
            #region custom inits

            // cache before any level is instantiated
            refProbes = FindObjectsOfType<ReflectionProbe>();

            // Read before AfterStart runs, so the first application of settings knows whether
            // saved values exist.
            if (PlayerPrefs.GetInt("UsedGraphicsPanel") == 1)
                DoClientUsedGraphicsPanel();

            #endregion
            // ----------------------------


            foreach (Transform child in toggleBtnsContainer)
            {
                // ToggleBtnSetter is a struct, so the lambda captures this local copy and the list
                // holds another; GetPref therefore reads PlayerPrefs rather than either copy's
                // isOn.
                var toggleBtn = new ToggleBtnSetter();
                toggleBtn.btn = child.GetComponent<Button>();
                toggleBtn.name = toggleBtn.btn.name;

                toggleBtn.btn.onClick.AddListener(() => TogglePref(toggleBtn));
                toggleBtns.Add(toggleBtn);
            }

            foreach (Transform child in slidersContainer)
            {
                var sliderSetter = new SliderSetter
                (
                    child.GetComponentInChildren<Slider>(),
                    child.name
                );
                // The captured struct is a copy too, but it refers to the same Slider, so
                // sliderVal reads and writes the live control.
                sliderSetter.slider.onValueChanged.AddListener((val) => ChangeSliderPref(sliderSetter, val));

                sliderSetters.Add(sliderSetter);
            }


            // STOP PUTTING STUFF HERE, use the AfterStart function insted

            optimizer.OnOptimizerStarted.AddListener(AfterStart);
        } 

        /// <summary>
        /// Applies values only when PauseMenuPanel enables graphics control; isFromUserClick is
        /// false, so no VSync message appears. Before first use every toggle is forced on, e.g.
        /// Shadows on sets quality level 5.
        /// </summary>
        void AfterStart()
        {
            if (PauseMenuPanel.s.graphicsControlEnabled)
            {
                foreach (var toggleBtn in toggleBtns)
                    SetPref(toggleBtn, clientHasUsedGraphicsPanel ? GetPref(toggleBtn) : true, false);

                // Before first use GetPref returns the slider's current value, so its scene value
                // is reapplied and saved; afterwards the stored float is used, 0 if the key is
                // missing.
                foreach (var sliderSetter in sliderSetters)
                    SetSliderPref(sliderSetter, GetPref(sliderSetter), false);
            }
        }

        #endregion

        // ----------------------------
        #region Custom Stuff

        void DoClientUsedGraphicsPanel()
        {
            // Persisting the flag makes Start in a later session take the stored-values path.
            clientHasUsedGraphicsPanel = true;
            PlayerPrefs.SetInt("UsedGraphicsPanel", 1);
        }

        void TogglePref(ToggleBtnSetter toggleBtn)
        {
            // Example: before first use GetPref returns true, so the first click turns the setting
            // off and saves 0, then sets the flag; afterwards the saved 0 is read back and the
            // next click turns it on.
            SetPref(toggleBtn, !GetPref(toggleBtn), true);

            if (!clientHasUsedGraphicsPanel)
                DoClientUsedGraphicsPanel();
        }

        void ChangeSliderPref(SliderSetter sliderSetter, float newVal)
        {
            SetSliderPref(sliderSetter, newVal, true);

            if (!clientHasUsedGraphicsPanel)
                DoClientUsedGraphicsPanel();
        }

        void SetSliderPref(SliderSetter sliderSetter, float sliderVal, bool isFromUserClick)
        {
            // Assigning slider.value fires onValueChanged when the value differs, re-entering
            // ChangeSliderPref; that nested call assigns the same value, so it stops there.
            sliderSetter.sliderVal = sliderVal;
            switch (sliderSetter.name)
            {
                case sliderName_MaxFramerate:
                    // Example: a slider value of 0.2 gives 30 + round(115 × 0.2) = 53 fps.
                    Application.targetFrameRate = sliderSetter.GetMaxFramerateFromSliderVal();
                    break;
                case sliderName_SteerSensitivity:
                    InputManager.s.keyboardSteerSensitivity = sliderSetter.sliderVal;
                    break;
            }
        }

        void SetPref(ToggleBtnSetter toggleBtn, bool toggle, bool isFromUserClick)
        {
            // Saves 1 or 0 under the button's name and updates its label before the setting is
            // applied below.
            toggleBtn.isOn = toggle;

            // ----------------------------
            #region Set Preference
            switch (toggleBtn.name)
            {
                case "Shadows":
                    // Off sets a shadow distance of 1; on takes entry 5 of the optimizer's table
                    // and switches to quality level 5.
                    QualitySettings.shadowDistance = toggle ? Optimizer.s.shadowDistances[5] : 1;
                    if (toggle) QualitySettings.SetQualityLevel(5);
                    break;
                case "Trees":
                    // Unity's object bool check skips this when optimizer.t is missing; the saved
                    // value still changes.
                    if (optimizer.t)
                        optimizer.t.drawTreesAndFoliage = toggle;
                    break;
                case "Details":
                    if (optimizer.t)
                        optimizer.t.detailObjectDensity = toggle ? optimizer.maxDetailObjectDensity : 0;
                    break;
                case "Reflections":
                    optimizer.enableRefProbes(toggle);
                    break;
                case "HD Water":
                    // The two water objects are kept opposite, each only if present.
                    if (optimizer.advancedWater) optimizer.advancedWater.SetActive(toggle);
                    if (optimizer.simpleWater) optimizer.simpleWater.SetActive(!toggle);
                    break;
                case "Ripples":
                    break;
                case "VSync":
                    var vsync = toggle ? 1 : 0;
                    QualitySettings.vSyncCount = vsync;
                    // Shown only for clicks; it reads vSyncCount back and, when on, reports the
                    // current display refresh rate.
                    if (isFromUserClick)
                        Game.s.inform("VSync " + (QualitySettings.vSyncCount == 1 ? $"On @ {Screen.currentResolution.refreshRate}fps" : "Off"));
                    break;
            }
            #endregion
            // ----------------------------            
        }

        #endregion

        // ----------------------------
        #region Get Prefs

        public bool GetPref(ToggleBtnSetter toggleBtn)
        {
            // True for every name until the panel has been used; afterwards only a stored 1 counts
            // as on, so a missing key reads as off.
            var is_from_ref = !clientHasUsedGraphicsPanel || PlayerPrefs.GetInt(PlayerPrefsKeys.GraphicsPanel(toggleBtn.name)) == 1;
            return is_from_ref;
        }

        public float GetPref(SliderSetter sliderSetter)
        {
            if (clientHasUsedGraphicsPanel)
                return PlayerPrefs.GetFloat(PlayerPrefsKeys.GraphicsPanel(sliderSetter.name));
            else
                return sliderSetter.sliderVal;
        }

        /// <summary>
        /// Same rule as the ToggleBtnSetter overload, for callers that only know the setting's
        /// name.
        /// </summary>
        public bool GetPref(string prefName)
        {
            var is_from_ref = !clientHasUsedGraphicsPanel || PlayerPrefs.GetInt(PlayerPrefsKeys.GraphicsPanel(prefName)) == 1;
            return is_from_ref;
        }

        #endregion

        // ----------------------------
        #region struct defs
        public struct ToggleBtnSetter
        {
            public Button btn;
            public string name;

            bool _isOn;
            /// <summary>
            /// The setter needs the button to have a child named "Val" holding a Text.
            /// </summary>
            public bool isOn
            {
                get
                {
                    return _isOn;
                }
                set
                {
                    _isOn = value;

                    PlayerPrefs.SetInt(PlayerPrefsKeys.GraphicsPanel(name), _isOn ? 1 : 0);

                    var val_text = btn.transform.Find("Val").GetComponent<Text>();
                    val_text.text = _isOn ? "ON" : "OFF";
                }
            }
        }

        public struct SliderSetter
        {
            public SliderSetter(Slider slider, string name)
            {
                this.slider = slider;
                this.name = name;
            }

            public Slider slider;
            public string name;

            /// <summary>
            /// Reads and writes the shared Slider, so every copy of the struct sees the same value.
            /// </summary>
            public float sliderVal
            {
                get
                {
                    return slider.value;
                }
                set
                {
                    slider.value = value;
                    PlayerPrefs.SetFloat(PlayerPrefsKeys.GraphicsPanel(name), slider.value);
                    var val_text = slider.transform.Find("Val").GetComponent<Text>();

                    var valStr = slider.value.ToString();
                    // The frame-rate slider shows frames per second instead of the raw value, with
                    // 0 displayed as "Infinity".
                    if (name == sliderName_MaxFramerate)
                    {
                        var fr = GetMaxFramerateFromSliderVal();
                        var frStr = fr.ToString();
                        if (fr == 0)
                            frStr = "Infinity";
                        valStr = frStr;
                    }

                    val_text.text = valStr;
                }
            }

            /// <summary>
            /// Linear map 30 + 115 × sliderVal, rounded; a result of 145 or more, such as sliderVal
            /// 1, is returned as 0.
            /// </summary>
            public int GetMaxFramerateFromSliderVal()
            {
                int minFr = 30, maxFr = 145;
                int range = maxFr - minFr;
                int fr = minFr + Mathf.RoundToInt(range * sliderVal);
                if (fr >= maxFr)
                    fr = 0; // max
                return fr;
            }
        }

        #endregion

    }
}
