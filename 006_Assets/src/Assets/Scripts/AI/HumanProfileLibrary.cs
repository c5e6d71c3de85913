/*
 * LoadOrBuild resolves the JSON file under the folder above Application.dataPath and returns its
 * array when it holds at least one profile. A missing file falls straight through to Build's fixed
 * four-entry array. A null or empty result, or any read or parse exception, does the same after
 * logging a warning.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Zalritor.AI
{
    /// <summary>
    /// The human profiles agent tanks are given in turn: read from Temp/human-profiles.json (a JSON array of
    /// profiles) under the project folder when there is one, else the built-in four, novice to ace.
    /// </summary>
    public static class HumanProfileLibrary
    {
        public const string ProfilesRelativePath = "Temp/human-profiles.json";

        public static HumanProfile[] LoadOrBuild()
        {
            // In the editor Application.dataPath is the Assets folder, so ".." plus the relative
            // path lands under the project root; GetFullPath removes the "..".
            string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", ProfilesRelativePath));
            if (File.Exists(path))
            {
                try
                {
                    // Fields absent from a JSON entry keep the HumanProfile initializer defaults,
                    // since Json.NET builds each object with its constructor before setting only
                    // the members it finds.
                    HumanProfile[] loaded = JsonConvert.DeserializeObject<HumanProfile[]>(File.ReadAllText(path));
                    // A file containing "null" or "[]" deserializes to null or an empty array;
                    // both reach the warning and the built-ins.
                    if (loaded != null && loaded.Length > 0)
                        return loaded;
                    Debug.LogWarning("[HumanProfileLibrary] " + ProfilesRelativePath + " holds no profiles — using the built-in ones.");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[HumanProfileLibrary] bad " + ProfilesRelativePath + ": " + ex.Message + " — using the built-in ones.");
                }
            }
            return Build();
        }

        private static HumanProfile[] Build()
        {
            return new[]
            {
                new HumanProfile
                {
                    // The profiles are ordered easiest to hardest. Novice's throttleSteps = 1
                    // makes QuantizeThrottle snap to whole steps, so 0.6 becomes 1 and 0.4 becomes
                    // 0. The others leave throttleSteps at 0, which is analogue. "regular" takes
                    // every class default.
                    profileName = "novice", aggression = 0.3f, routeNoiseMeters = 5f, throttleJitter = 0.15f, steerJitter = 0.12f,
                    throttleSteps = 1, steerSmoothing = 0.3f, reactionMeanSec = 0.8f, reactionSpreadSec = 0.2f,
                    targetSwitchPenaltySec = 0.6f, leadErrorFraction = 0.35f, leadErrorAngularScale = 3f, suppressiveFireChance = 0.05f,
                    aimOvershoot = 0.45f, aimSettleTimeSec = 0.9f, aimTurnRateDegPerSec = 60f, baseMissRate = 0.3f,
                    missPerSpeed = 0.02f, missPerDamage = 0.008f, missSpreadDeg = 6f, fireIntervalJitterFraction = 0.8f,
                },
                new HumanProfile { profileName = "regular" },
                new HumanProfile
                {
                    profileName = "veteran", aggression = 0.65f, routeNoiseMeters = 1f, throttleJitter = 0.05f, steerJitter = 0.04f,
                    steerSmoothing = 0.1f, reactionMeanSec = 0.32f, reactionSpreadSec = 0.08f, targetSwitchPenaltySec = 0.2f,
                    leadErrorFraction = 0.08f, leadErrorAngularScale = 1.5f, suppressiveFireChance = 0.35f, aimOvershoot = 0.12f,
                    aimSettleTimeSec = 0.35f, aimTurnRateDegPerSec = 120f, baseMissRate = 0.08f, missPerSpeed = 0.006f,
                    missPerDamage = 0.003f, missSpreadDeg = 2f, fireIntervalJitterFraction = 0.25f,
                },
                new HumanProfile
                {
                    profileName = "ace", aggression = 0.85f, routeNoiseMeters = 0.5f, throttleJitter = 0.03f, steerJitter = 0.02f,
                    steerSmoothing = 0.06f, reactionMeanSec = 0.24f, reactionSpreadSec = 0.05f, targetSwitchPenaltySec = 0.12f,
                    leadErrorFraction = 0.04f, leadErrorAngularScale = 1f, suppressiveFireChance = 0.5f, aimOvershoot = 0.06f,
                    aimSettleTimeSec = 0.25f, aimTurnRateDegPerSec = 160f, baseMissRate = 0.04f, missPerSpeed = 0.003f,
                    missPerDamage = 0.002f, missSpreadDeg = 1f, fireIntervalJitterFraction = 0.15f,
                },
            };
        }
    }
}
