// Stand-in for Unity's engine: Application (Quit ends the host's loop, OpenURL logs the URL), Screen.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer = 13, WebGLPlayer = 17 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>URLs passed to OpenURL, in order (the stand-in logs them instead of opening a browser).</summary>
        internal static readonly List<string> s_OpenedUrls = new List<string>();

        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string productName { get; internal set; } = "TankOff";
        public static string absoluteURL { get; internal set; } = "";
        public static string dataPath { get; internal set; } = AppContext.BaseDirectory;
        public static string streamingAssetsPath { get; internal set; } = AppContext.BaseDirectory;
        public static int loadedLevel => SceneManagement.SceneManager.GetActiveScene().buildIndex;
        public static string loadedLevelName => SceneManagement.SceneManager.GetActiveScene().name;

        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.SceneIndex(levelName) >= 0;

        public static void Quit() => Engine.RequestQuit();

        public static void OpenURL(string url)
        {
            s_OpenedUrls.Add(url);
            Debug.Log("Application.OpenURL: " + url);
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static partial class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// Width and height follow Screen's window size and refreshRate is fixed at 60; Unity
        /// reports the display's own resolution and refresh rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }
}
