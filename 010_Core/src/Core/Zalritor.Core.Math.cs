/*
 * Groups small independent helpers. One turns a wheel rotation into a texture offset and writes it
 * to a material's albedo map, and to its normal map when that exists. Another clamps a window size
 * to a minimum and shrinks it proportionally under optional caps read from environment variables.
 * A startup gate tracks arming, an XP rule scores level gaps, and two plain structs carry
 * ballistic aim data. Only the gate holds state: TryArm sets Running, which blocks further arming
 * until a Mark call, and MarkStarted or MarkFatal block it for good.
 */
using System;
using UnityEngine;

namespace Zalritor.Core.Math
{
    public static class TrackScrollOffset
    {
        public const string UrpAlbedoProperty = "_BaseMap";
        public const string BuiltinAlbedoProperty = "_MainTex";
        public const string NormalProperty = "_BumpMap";

        /// <summary>
        /// Compute divides by this, so 500 degrees at multiplier 2 gives 500 / 1000 * 2 = 1.0.
        /// </summary>
        public const float DegreesPerOffsetUnit = 1000f;

        public static int ReferenceWheelIndex(int wheelCount)
        {
            // Integer division picks the middle wheel, or the upper of two middles: 5 wheels give
            // 2, and 4 wheels also give 2.
            return wheelCount / 2;
        }

        public static float Compute(float referenceRotation, float scrollSpeedMultiplier)
        {
            return referenceRotation / DegreesPerOffsetUnit * scrollSpeedMultiplier;
        }

        public static string ResolveAlbedoProperty(Material material)
        {
            // A null result makes Apply return without touching the material.
            if (material == null)
            {
                return null;
            }
            // The URP name is tried first, so a material exposing both names gets "_BaseMap".
            if (material.HasProperty(UrpAlbedoProperty))
            {
                return UrpAlbedoProperty;
            }
            if (material.HasProperty(BuiltinAlbedoProperty))
            {
                return BuiltinAlbedoProperty;
            }
            return null;
        }

        public static void Apply(Material material, Vector2 offset)
        {
            var albedoProperty = ResolveAlbedoProperty(material);
            if (albedoProperty == null)
            {
                return;
            }
            material.SetTextureOffset(albedoProperty, offset);
            // The normal map gets the same offset, but only once an albedo property was found.
            if (material.HasProperty(NormalProperty))
            {
                material.SetTextureOffset(NormalProperty, offset);
            }
        }
    }

    public static class UwbBrowserResolutionPolicy
    {
        /// <summary>
        /// Zero defaults sit below MinSide, so they mean no cap on that axis.
        /// </summary>
        public const int Uncapped = 0;
        public const int DefaultMaxWidth = 0;
        public const int DefaultMaxHeight = 0;
        public const int MinSide = 320;

        public static (int Width, int Height) ComputeInternalResolution(
            int windowWidth,
            int windowHeight,
            int maxWidth = DefaultMaxWidth,
            int maxHeight = DefaultMaxHeight)
        {
            int width = System.Math.Max(MinSide, windowWidth);
            int height = System.Math.Max(MinSide, windowHeight);

            // A cap counts only at MinSide or more, so 0 or any smaller value disables that axis.
            bool capWidth = maxWidth >= MinSide;
            bool capHeight = maxHeight >= MinSide;
            if (!capWidth && !capHeight)
            {
                return (width, height);
            }

            bool withinWidth = !capWidth || width <= maxWidth;
            bool withinHeight = !capHeight || height <= maxHeight;
            if (withinWidth && withinHeight)
            {
                return (width, height);
            }

            // The smallest cap-to-size ratio over the capped axes keeps the aspect ratio:
            // 1920x1080 with max width 1280 gives scale 0.667 and 1280x720.
            float scale = float.PositiveInfinity;
            if (capWidth)
            {
                scale = System.Math.Min(scale, maxWidth / (float)width);
            }
            if (capHeight)
            {
                scale = System.Math.Min(scale, maxHeight / (float)height);
            }

            // Re-clamping can break the aspect ratio: 3000x400 with max width 1500 scales to
            // 1500x200, and the height is then raised to 320.
            width = System.Math.Max(MinSide, (int)System.Math.Round(width * scale));
            height = System.Math.Max(MinSide, (int)System.Math.Round(height * scale));
            return (width, height);
        }

        public static (int MaxWidth, int MaxHeight) ReadMaxFromEnvironment(Func<string, string> getEnv)
        {
            if (getEnv == null)
            {
                throw new ArgumentNullException(nameof(getEnv));
            }

            // A missing or unparsable value, or one below MinSide, falls back to 0, which means
            // uncapped.
            int maxWidth = TryParsePositive(getEnv("UWB_BROWSER_MAX_WIDTH"), DefaultMaxWidth);
            int maxHeight = TryParsePositive(getEnv("UWB_BROWSER_MAX_HEIGHT"), DefaultMaxHeight);
            return (maxWidth, maxHeight);
        }

        private static int TryParsePositive(string value, int fallback)
        {
            return int.TryParse(value, out int parsed) && parsed >= MinSide
                ? parsed
                : fallback;
        }
    }

    public sealed class UwbDesktopUiStartupGate
    {
        public bool BrowserStarted { get; private set; }
        public bool Running { get; private set; }
        public bool Fatal { get; private set; }

        public bool CanArm => !BrowserStarted && !Running && !Fatal;

        public bool TryArm()
        {
            if (!CanArm)
            {
                return false;
            }

            Running = true;
            return true;
        }

        /// <summary>
        /// Clears only Running, so CanArm is true again and the start can be retried.
        /// </summary>
        public void MarkRetryable()
        {
            Running = false;
        }

        /// <summary>
        /// BrowserStarted stays set, so the gate never arms again.
        /// </summary>
        public void MarkStarted()
        {
            Running = false;
            BrowserStarted = true;
        }

        public void MarkFatal()
        {
            Running = false;
            Fatal = true;
        }
    }

    public static class XpMath
    {
        public static int LevelDiffBonus(int killerLevel, int victimLevel)
        {
            // A higher-level killer loses one per level of gap, and a lower-level killer gains
            // five per level: 10 vs 7 gives -3, and 7 vs 10 gives 15.
            int diff = killerLevel - victimLevel;
            if (diff > 0)
            {
                return -diff;
            }
            if (diff < 0)
            {
                return -diff * 5;
            }
            return 0;
        }
    }

    /// <summary>
    /// A default instance has canHit false and all vectors and times zero.
    /// </summary>
    public struct BallisticAimResult
    {
        public bool canHit;
        public Vector3 aimPoint;
        public Vector3 aimDirection;
        public float timeOfFlight;
        public float launchElevationDeg;
        public bool isHighArc;
    }

    /// <summary>
    /// A default query has zero muzzle speed and gravity, and preferLowArc false.
    /// </summary>
    public struct BallisticQuery
    {
        public Vector3 firePos;
        public float muzzleSpeed;
        public Vector3 gravity;
        public Vector3 targetPos;
        public Vector3 targetVel;
        public Vector3 targetAccel;
        public float maxElevationDeg;
        public float projectileLife;
        public float linearDrag;
        public bool preferLowArc;
    }
}
