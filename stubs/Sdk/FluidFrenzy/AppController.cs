// Stands in for the FluidFrenzy samples' AppController (FluidFrenzy 1.2.12 sample scripts, not in the repository):
// the sample app's input mode (which tool the toolbar has selected) and its scene loader.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace FluidFrenzy.Samples
{
    public class AppController : MonoBehaviour
    {
        [Serializable]
        public class InputDesc
        {
            public string name;
            public Button toolbarButton;
        }

        /// <summary>The selected input mode.</summary>
        public InputDesc inputMode { get; private set; }

        public void SetInputMode(InputDesc mode)
        {
            inputMode = mode;
        }

        public void LoadScene(string sceneName)
        {
            SceneManager.LoadScene(sceneName);
        }
    }
}
