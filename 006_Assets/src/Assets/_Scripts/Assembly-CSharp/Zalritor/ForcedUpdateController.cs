/*
 * Runs the forced update from start to finish. Begin puts a coroutine on an object that survives
 * scene loads. The coroutine starts the HTTP download as a task and polls it once per frame,
 * reporting progress through OnProgress. When the download succeeds it starts the updater with the
 * downloaded zip and quits the game; when the download fails or the updater won't start, it
 * reports Failed and the game keeps running. The download task and the coroutine share only the
 * downloaded01 fraction.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace Zalritor.Net
{
    /// <summary>
    /// The forced update the version gate asks for: downloads the new build, hands it to the updater that sits
    /// beside the game (TankOffUpdater: waits for this process to exit, checks the zip's SHA-256, overlays the
    /// install folder and relaunches the game) and quits. Progress goes to <see cref="OnProgress"/>.
    /// </summary>
    public class ForcedUpdateController : MonoBehaviour
    {
        public enum UpdateState { Downloading, Launching, Failed }

        /// <summary>State, progress 0..1 and a status line, raised on the main thread.</summary>
        public static event Action<UpdateState, float, string> OnProgress;

        /// <summary>The game the updater waits for, overlays and relaunches: this player's folder, process and executable
        /// (a host may point them elsewhere).</summary>
        public static string InstallDir { get; set; } = AppContext.BaseDirectory.TrimEnd('/', '\\');
        /// <summary>
        /// By default this is the running process, so the updater waits for this game to exit
        /// before it overlays the files.
        /// </summary>
        public static int GamePid { get; set; } = Environment.ProcessId;
        public static string GameExe { get; set; } = Path.GetFileName(Environment.ProcessPath);

        /// <summary>
        /// On Windows the updater is TankOffUpdater.exe inside InstallDir; on other platforms the
        /// file name has no extension.
        /// </summary>
        static string UpdaterPath =>
            Path.Combine(InstallDir, "TankOffUpdater" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : ""));

        public static bool HasUpdater => File.Exists(UpdaterPath);

        /// <summary>
        /// Written by Download and read by the polling loop in Run; volatile makes each read see
        /// the latest write.
        /// </summary>
        volatile float downloaded01;

        public static void Begin(string url, int thisVersion, int newestVersion, string sha)
        {
            // The object is kept across scene loads so that a scene change during the download
            // doesn't stop the coroutine.
            var go = new GameObject("ForcedUpdateController");
            DontDestroyOnLoad(go);
            var controller = go.AddComponent<ForcedUpdateController>();
            controller.StartCoroutine(controller.Run(url, thisVersion, newestVersion, sha ?? ""));
        }

        IEnumerator Run(string url, int thisVersion, int newestVersion, string sha)
        {
            // The file name carries the newest version, and File.Create overwrites any leftover
            // zip with the same name.
            string zip = Path.Combine(Path.GetTempPath(), "TankOff-" + newestVersion + ".zip");
            Task download = Download(url, zip);
            while (!download.IsCompleted)
            {
                // The download fills only the first 90% of the bar: halfway through, the bar is at
                // 0.45 and the text says 50%. Without a Content-Length header, downloaded01 stays
                // at 0.
                Report(UpdateState.Downloading, downloaded01 * 0.9f, "Downloading version " + newestVersion + "... " + Mathf.FloorToInt(downloaded01 * 100f) + "%");
                yield return null;
            }
            // A non-success HTTP status faults the task through EnsureSuccessStatusCode.
            // GetBaseException takes the message from the innermost exception, not from the
            // AggregateException wrapper.
            if (download.IsFaulted)
            {
                Report(UpdateState.Failed, 0f, "Download failed: " + download.Exception.GetBaseException().Message);
                yield break;
            }

            Report(UpdateState.Launching, 0.95f, "Installing version " + newestVersion + " (you are on " + thisVersion + ")...");
            try
            {
                var updater = new ProcessStartInfo(UpdaterPath) { UseShellExecute = false };
                // ArgumentList passes each value as its own argument, so paths with spaces need no
                // quoting.
                foreach (string arg in new[] { "--pid", GamePid.ToString(), "--zip", zip, "--install", InstallDir, "--exe", GameExe, "--sha", sha })
                    updater.ArgumentList.Add(arg);
                Process.Start(updater);
            }
            catch (Exception ex)
            {
                Report(UpdateState.Failed, 0.95f, "Could not start the updater: " + ex.Message);
                yield break;
            }
            Report(UpdateState.Launching, 1f, "Restarting...");
            Application.Quit();
        }

        async Task Download(string url, string path)
        {
            using (var client = new HttpClient())
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // A length of -1 means the server sent no size; progress is then never updated.
                long total = response.Content.Headers.ContentLength ?? -1;
                using (Stream from = await response.Content.ReadAsStreamAsync())
                using (FileStream to = File.Create(path))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int n;
                    while ((n = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await to.WriteAsync(buffer, 0, n);
                        received += n;
                        // For example, 40 MB received of 80 MB gives 0.5.
                        if (total > 0) downloaded01 = (float)received / total;
                    }
                }
            }
        }

        static void Report(UpdateState state, float progress01, string status)
        {
            OnProgress?.Invoke(state, progress01, status);
        }
    }
}
