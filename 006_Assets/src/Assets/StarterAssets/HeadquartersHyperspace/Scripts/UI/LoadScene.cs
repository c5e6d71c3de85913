using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads a scene by name, showing the loading overlay (when the scene has one) meanwhile.
/// </summary>
public class LoadScene : MonoBehaviour
{
    public static LoadScene s;
    public GameObject loadingObj;

    void Awake()
    {
        s = this;
    }

    public void loadSceneName(string sceneName)
    {
        if (loadingObj)
            loadingObj.SetActive(true);
        SceneManager.LoadScene(sceneName);
    }
}
