/*
 * Runs the startup scene. When site locking is on, a web build with an unlisted URL opens another
 * page and quits. It then sets the top quality level and finds the progress text. In the scene
 * named Preload it plays a timed intro, waiting on the orbit camera and showing the logo before
 * loading the next scene in build order.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Zalritor
{
    internal class Preload : MonoBehaviour
    {
        private static bool sitelockEnabled;
        public bool runAutomatically = false;
        public GameObject bgImg;
        public GameObject logoIntro;
        bool showingLogoIntro;

        float percLoaded;
        [HideInInspector] public Text progText;
        [HideInInspector] public bool readyToRun;
        public float timeScale = 3.5f;
        Game g;
        public string preloadLevelName = "";

        /// <summary>
        /// Case-insensitive substring match against each configured domain; an empty list allows
        /// nothing.
        /// </summary>
        private bool allowedURL(string url)
        {
            foreach (var allowedDomain in GameData.s.settings.allowedDomains)
            {
                if (url.ToLower().Contains(allowedDomain.ToLower()))
                {
                    return true;
                }
            }

            return false;
        }

        private void Awake()
        {
            g = Game.s;
            // The editor and the TEST version never lock.
            if (Application.isEditor || Game.gameVersion == "TEST")
            {
                sitelockEnabled = false;
            }

            if (sitelockEnabled)
            {
                print("Application.absoluteURL=" + Application.absoluteURL);
                if (Game.isWebBuild && !allowedURL(Application.absoluteURL))
                {
                    Application.OpenURL("https://crazygames.com");
                    Application.Quit();
                    return;
                }
            }

            // The last index is the highest quality level.
            QualitySettings.SetQualityLevel(QualitySettings.names.Length - 1);
            if (GameObject.Find("Text_LoadProg"))
            {
                progText = GameObject.Find("Text_LoadProg").GetComponent<Text>();
                progText.text = "";
            }

            if (Application.loadedLevelName == "Preload")
            {
                // The background and logo stay hidden until the intro coroutine shows them.
                showingLogoIntro = true;
                if (bgImg)
                    bgImg.SetActive(false);
                if (logoIntro)
                    logoIntro.SetActive(false);
            }
            else
            {
                showingLogoIntro = false;
            }

            if (Application.loadedLevelName == "Preload")
            {
                StartCoroutine(StartAnim());
            }
        }

        /// <summary>
        /// WaitForSeconds uses scaled time, so at timeScale 0.01 the 0.03-second light blink lasts
        /// about 3 real seconds.
        /// </summary>
        private System.Collections.IEnumerator StartAnim()
        {
            if (Camera.main.transform.Find("prelogo"))
            {
                Time.timeScale = 0.01f;
                GameObject.Find("Sunlight").GetComponent<Light>().enabled = false;
                yield return new WaitForSeconds(0.03f);
                GameObject.Find("Sunlight").GetComponent<Light>().enabled = true;
                Camera.main.transform.Find("prelogo").gameObject.active = false;
            }

            Time.timeScale = timeScale;
            // Polls every 0.1 scaled seconds for the orbit component on this object to report that
            // it is ready.
            while (!GetComponent<mgMarsCamOrbit>().readyForLogo)
            {
                yield return new WaitForSeconds(0.1f);
            }

            logoIntro.SetActive(true);
            // At the default timeScale of 3.5, these 6 scaled seconds take about 1.7 real seconds.
            yield return new WaitForSeconds(6);
            Time.timeScale = 1;
            showingLogoIntro = false;
            if (bgImg)
                bgImg.SetActive(true);
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex + 1);
        }
    }
}
