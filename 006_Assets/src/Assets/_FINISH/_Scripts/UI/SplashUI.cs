/*
 * Exposes the lobby's Current instance as SplashUI, or null for other types.
 */
namespace Zalritor {
    [System.Obsolete("Use authoritative lobby state and LobbyUIBridge for new lobby features.")]
    public class SplashUI : LegacyLobbyView {
        public static SplashUI s { get { return Current as SplashUI; } }
    }
}
