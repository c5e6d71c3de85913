/*
 * Shows a slider's value as a whole number in a Text. Awake fires onValueChanged once so the label
 * is filled before any change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FluidFrenzy.Samples
{
    public class SliderToText : MonoBehaviour
    {
        public Text sliderText;
        public Slider slider;

        private void Awake()
        {
            if (slider && sliderText)
            {
                slider.onValueChanged.Invoke(slider.value);
            }
        }

        public void OnValueChanged() 
        {
            if (slider && sliderText)
            {
                // The "0" format rounds to an integer, so 12.6 shows as "13".
                sliderText.text = slider.value.ToString("0");
            }
        }
    }
}
