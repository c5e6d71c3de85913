using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor.UI
{
    /// <summary>
    /// Switches of the React UI overlay (lobby, garage and match bridges, the desktop
    /// host and the WebGL page) and the scenes it stays out of.
    ///
    /// <list type="bullet">
    /// <item>The overlay runs in builds; <c>UWB_DESKTOP_UI_DISABLE=1</c> turns the desktop
    /// overlay off (the Editor keeps the same switch for its "Desktop React UI" menu).</item>
    /// <item><c>LOBBY_LEGACY_CANVAS=1</c> is the emergency rollback to the legacy lobby canvas.</item>
    /// <item>The overlay owns the lobby and the garage; every other scene (the splash, the
    /// matches, the ban screen) suppresses it, unless the round results force it on.</item>
    /// </list>
    /// </summary>
    public static class ReactUiSystem
    {
        private static readonly HashSet<string> OverlayScenes =
            new HashSet<string>(StringComparer.Ordinal) { "Lobby", "Garage" };

        private static bool _resultsOverlayForced;

        /// <summary>The React UI is the shipping UI: bridges run in builds.</summary>
        public static bool EnabledInBuilds => true;

        /// <summary>Editor opt-in ("Telsalin ▸ QA ▸ Desktop React UI"), off with UWB_DESKTOP_UI_DISABLE=1.</summary>
        public static bool DesktopUiEnabledInEditor => !DesktopUiDisabledByEnvironment;

        private static bool DesktopUiDisabledByEnvironment =>
            Environment.GetEnvironmentVariable("UWB_DESKTOP_UI_DISABLE") == "1";

        private static bool OverlayRuns =>
            Application.isEditor ? DesktopUiEnabledInEditor : EnabledInBuilds && !DesktopUiDisabledByEnvironment;

        /// <summary>True when the React overlay owns the lobby chrome (the legacy canvas is hidden).</summary>
        public static bool PreferReactLobby()
        {
            return OverlayRuns && Environment.GetEnvironmentVariable("LOBBY_LEGACY_CANVAS") != "1";
        }

        /// <summary>True when round results go to the overlay instead of the in-scene ResultsScreen.</summary>
        public static bool PreferReactResults()
        {
            return OverlayRuns;
        }

        /// <summary>Shows the overlay for the round results even in a suppressed scene.</summary>
        public static void SetResultsOverlayForced(bool forced)
        {
            _resultsOverlayForced = forced;
        }

        /// <summary>The scene's own rule: bridges stay inert and the overlay hidden in it.</summary>
        public static bool IsSceneSuppressed(string sceneName)
        {
            return sceneName == null || !OverlayScenes.Contains(sceneName);
        }

        /// <summary>Whether the overlay is hidden in this scene right now.</summary>
        public static bool IsOverlaySuppressed(string sceneName)
        {
            return !_resultsOverlayForced && IsSceneSuppressed(sceneName);
        }
    }
}
