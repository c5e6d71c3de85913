/*
 * Plain serializable data model for a texture atlas: one source image description, a list of pixel
 * regions cut from it, and text and button styles that refer to regions and to each other by
 * string id. AtlasManifestValidation checks it and AtlasManifestYaml reads and writes it. The
 * types carry no logic beyond building a Unity Rect and a basic rect check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Telsalin.Atlas
{
    [Serializable]
    public sealed class AtlasManifest
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Defaults to the current version, so a newly created manifest passes the version check in
        /// validation.
        /// </summary>
        public int schemaVersion = CurrentSchemaVersion;
        public AtlasSource source = new AtlasSource();
        public List<AtlasRegion> regions = new List<AtlasRegion>();
        public List<AtlasTextStyle> textStyles = new List<AtlasTextStyle>();
        public List<AtlasButtonStyle> buttonStyles = new List<AtlasButtonStyle>();
    }

    [Serializable]
    public sealed class AtlasSource
    {
        public string assetPath;
        public int width;
        public int height;
        public bool hasAlpha;
        public string alphaKeyColor;
        public int alphaKeyThreshold;
        public string contentHash;
    }

    [Serializable]
    public sealed class AtlasRegion
    {
        public string id;
        public string displayName;
        /// <summary>
        /// y counts from the bottom of the source image; the YAML writer flips it to a top-left
        /// value using the source height.
        /// </summary>
        public AtlasPixelRect rect;
        public AtlasRegionUsage usage = AtlasRegionUsage.Fixed;
        /// <summary>
        /// Border is only validated for NineSlice regions, where each side must be non-negative and
        /// opposite sides must sum to less than the rect size.
        /// </summary>
        public AtlasInsets border;
        /// <summary>
        /// All four sides at zero means the region has no safe box; any non-zero side makes
        /// validation require a positive remaining area.
        /// </summary>
        public AtlasInsets safe;
        public string safeNotes;
        public string notes;
    }

    [Serializable]
    public struct AtlasPixelRect
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public AtlasPixelRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect ToUnityRect()
        {
            return new Rect(x, y, width, height);
        }

        public bool IsValid
        {
            // Checks only size and origin sign; bounds against the source image are checked in
            // AtlasManifestValidation.
            get { return width > 0 && height > 0 && x >= 0 && y >= 0; }
        }
    }

    [Serializable]
    public struct AtlasInsets
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [Serializable]
    public sealed class AtlasTextStyle
    {
        public string id;
        public string fontFamily;
        public float fontSize = 16f;
        public string fillColor = "#FFFFFF";
        public string outlineColor = "#000000";
        public float letterSpacing;
        public float outlineWidth;
    }

    [Serializable]
    public sealed class AtlasButtonStyle
    {
        public string id;
        public string textStyleId;
        public string normalRegionId;
        public string hoverRegionId;
        public string pressedRegionId;
        public string disabledRegionId;
    }

    public enum AtlasRegionUsage
    {
        Fixed,
        NineSlice,
    }
}
