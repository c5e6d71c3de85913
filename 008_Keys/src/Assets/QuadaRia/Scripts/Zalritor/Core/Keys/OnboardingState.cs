using UnityEngine;

namespace Zalritor.Core.Keys
{
    /// <summary>
    /// First-run progress of this install, kept in PlayerPrefs: matches completed, whether the
    /// training offer was taken or skipped, whether the controls overlay was dismissed, and the
    /// opt-in HUD diagnostics flag.
    /// </summary>
    public static class OnboardingState
    {
        public const string MatchesCompletedKey = "Onboarding.MatchesCompleted";
        public const string TrainingCompletedKey = "Onboarding.TrainingCompleted";
        public const string TrainingSkippedKey = "Onboarding.TrainingSkipped";
        public const string ControlsSeenKey = "Onboarding.ControlsSeen";
        public const string HudDiagnosticsKey = "Onboarding.ShowHudDiagnostics";

        /// <summary>No match has been completed on this install yet.</summary>
        public static bool IsFirstSession => PlayerPrefs.GetInt(MatchesCompletedKey, 0) == 0;

        /// <summary>Training is offered until it is completed or skipped, and only before the first completed match.</summary>
        public static bool ShouldOfferTraining =>
            IsFirstSession
            && PlayerPrefs.GetInt(TrainingCompletedKey, 0) == 0
            && PlayerPrefs.GetInt(TrainingSkippedKey, 0) == 0;

        /// <summary>The controls overlay shows until the player dismisses it once.</summary>
        public static bool ShouldShowControlsOverlay => PlayerPrefs.GetInt(ControlsSeenKey, 0) == 0;

        /// <summary>HUD diagnostics (FPS, ping) are opt-in.</summary>
        public static bool ShouldShowHudDiagnostics => PlayerPrefs.GetInt(HudDiagnosticsKey, 0) == 1;

        public static void MarkTrainingCompleted() => PlayerPrefs.SetInt(TrainingCompletedKey, 1);

        public static void MarkTrainingSkipped() => PlayerPrefs.SetInt(TrainingSkippedKey, 1);

        public static void MarkControlsSeen() => PlayerPrefs.SetInt(ControlsSeenKey, 1);

        public static void RecordMatchCompleted() =>
            PlayerPrefs.SetInt(MatchesCompletedKey, PlayerPrefs.GetInt(MatchesCompletedKey, 0) + 1);
    }
}
