/*
 * Converts an atlas manifest to and from a small line-oriented YAML text and validates it on both
 * ends. Serialize writes a fixed layout and flips each region's y from bottom-left to top-left
 * with AtlasInterchangeAdapter. Deserialize is not a general YAML parser: it ignores indentation
 * and carries three pieces of state across lines (the current section, the current list item and
 * an optional nested block name), then passes each key/value pair to Assign. Region y values are
 * flipped back only when the kind line matches the marker that Serialize writes; otherwise they
 * are taken as already bottom-left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Telsalin.Atlas
{
    public static class AtlasManifestYaml
    {
        public static string Serialize(AtlasManifest manifest)
        {
            var error = AtlasManifestValidation.Validate(manifest);
            // Validating first lets the writer rely on a non-null source, non-null regions with
            // ids, and in-bounds rects.
            if (error != null) throw new ArgumentException(error, "manifest");

            var b = new StringBuilder();
            // This kind line makes Deserialize treat y values as top-left and convert them back;
            // without it, y is read unchanged.
            Line(b, 0, "kind: brarivia.uv-atlas");
            Line(b, 0, "version: " + manifest.schemaVersion);
            Line(b, 0, "source:");
            Line(b, 2, "image: " + Quote(manifest.source.assetPath));
            Line(b, 2, "width: " + manifest.source.width);
            Line(b, 2, "height: " + manifest.source.height);
            Line(b, 2, "hasAlpha: " + manifest.source.hasAlpha.ToString().ToLowerInvariant());
            Line(b, 2, "contentHash: " + Quote(manifest.source.contentHash));
            // When no color is set, alphaKey is left out entirely, so the threshold is dropped too
            // and reads back as zero.
            if (!string.IsNullOrEmpty(manifest.source.alphaKeyColor))
                Line(b, 2, "alphaKey: " + Flow(manifest.source.alphaKeyColor, manifest.source.alphaKeyThreshold));
            WriteRegions(b, manifest.regions, manifest.source.height);
            WriteTextStyles(b, manifest.textStyles);
            WriteButtonStyles(b, manifest.buttonStyles);
            return b.ToString();
        }

        public static AtlasManifest Deserialize(string yaml)
        {
            if (string.IsNullOrWhiteSpace(yaml)) throw new ArgumentException("YAML is required", "yaml");
            var manifest = new AtlasManifest
            {
                regions = new List<AtlasRegion>(),
                textStyles = new List<AtlasTextStyle>(),
                buttonStyles = new List<AtlasButtonStyle>()
            };
            // section is the last top-level header; current is the list item being filled, which
            // is null outside regions, textStyles and buttonStyles; block is a nested header such
            // as slice, safe or alphaKey that decides where inset and key-color values go.
            string section = null;
            object current = null;
            bool canonical = false;
            string block = null;
            // Removing carriage returns lets CRLF text parse the same as the LF-only text
            // Serialize produces.
            foreach (var raw in yaml.Replace("\r", "").Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                var text = raw.Trim();
                // A line ending in a colon is a header. slice and safe open a block only inside a
                // region, and alphaKey always opens one; any other header starts a new section and
                // drops the current item, because indentation is never consulted.
                if (text.EndsWith(":"))
                {
                    var key = text.Substring(0, text.Length - 1);
                    if ((key == "slice" || key == "safe") && current is AtlasRegion) block = key;
                    else if (key == "alphaKey") block = key;
                    else
                    {
                        section = key;
                        current = null;
                        block = null;
                    }
                    continue;
                }
                // A leading dash starts a new list item, and the rest of the line is still parsed
                // as that item's first key, usually id.
                var item = text.StartsWith("- ", StringComparison.Ordinal);
                if (item) text = text.Substring(2);
                var split = text.IndexOf(':');
                // Lines without a colon are skipped silently.
                if (split < 0) continue;
                var key2 = text.Substring(0, split).Trim();
                var value = Unquote(text.Substring(split + 1).Trim());
                if (item)
                {
                    // An item in any section other than the three lists leaves current null, so
                    // Assign ignores its keys.
                    current = section == "regions" ? (object)new AtlasRegion { rect = new AtlasPixelRect() }
                        : section == "textStyles" ? (object)new AtlasTextStyle()
                        : section == "buttonStyles" ? (object)new AtlasButtonStyle()
                        : null;
                    block = null;
                    if (current is AtlasRegion r) manifest.regions.Add(r);
                    else if (current is AtlasTextStyle s) manifest.textStyles.Add(s);
                    else if (current is AtlasButtonStyle k) manifest.buttonStyles.Add(k);
                }
                // The kind line is recognised only before any section header, and it sets whether
                // y values are top-left.
                if (section == null && key2 == "kind") { canonical = value == "brarivia.uv-atlas"; continue; }
                // An inline map such as { left: 4, top: 4, right: 4, bottom: 4 } is split on
                // commas, and each pair is assigned with the outer key as its block, so left goes
                // to the border under slice and to the safe box under safe.
                if (value.StartsWith("{", StringComparison.Ordinal) && value.EndsWith("}", StringComparison.Ordinal) &&
                    (key2 == "slice" || key2 == "safe" || key2 == "alphaKey"))
                {
                    foreach (var pair in value.Substring(1, value.Length - 2).Split(','))
                    {
                        var p = pair.IndexOf(':');
                        if (p >= 0) Assign(manifest, section, current, pair.Substring(0, p).Trim(), Unquote(pair.Substring(p + 1).Trim()), canonical, key2);
                    }
                    continue;
                }
                Assign(manifest, section, current, key2, value, canonical, block);
            }
            // Parsed manifests are validated before they are returned, so a bad file surfaces as a
            // FormatException rather than a half-filled object.
            var error = AtlasManifestValidation.Validate(manifest);
            if (error != null) throw new FormatException(error);
            return manifest;
        }

        private static void WriteRegions(StringBuilder b, List<AtlasRegion> regions, int sourceHeight)
        {
            Line(b, 0, "regions:");
            foreach (var r in regions ?? new List<AtlasRegion>())
            {
                Line(b, 2, "- id: " + Quote(r.id));
                Line(b, 4, "displayName: " + Quote(r.displayName));
                Line(b, 4, "x: " + r.rect.x);
                Line(b, 4, "width: " + r.rect.width);
                Line(b, 4, "height: " + r.rect.height);
                // height is written before y so the reader already has it when converting. With a
                // source height of 256, a rect at y 200 with height 32 is written as 24.
                Line(b, 4, "y: " + AtlasInterchangeAdapter.ToCanonicalY(r.rect, sourceHeight));
                // Only nine-slice regions get a slice line, so fixed regions read back with zero
                // borders.
                Line(b, 4, "mode: " + (r.usage == AtlasRegionUsage.NineSlice ? "nine-slice" : "fixed"));
                if (r.usage == AtlasRegionUsage.NineSlice) Line(b, 4, "slice: " + Flow(r.border));
                Line(b, 4, "safe: " + Flow(r.safe));
                if (!string.IsNullOrEmpty(r.safeNotes)) Line(b, 4, "safe-notes: " + Quote(r.safeNotes));
                Line(b, 4, "notes: " + Quote(r.notes));
            }
        }

        private static void WriteTextStyles(StringBuilder b, List<AtlasTextStyle> styles)
        {
            Line(b, 0, "textStyles:");
            foreach (var s in styles ?? new List<AtlasTextStyle>())
            {
                Line(b, 2, "- id: " + Quote(s.id));
                Line(b, 4, "fontFamily: " + Quote(s.fontFamily));
                // Floats go through the invariant-culture helper, so the decimal separator is
                // always a dot and F(string) can parse it back.
                Line(b, 4, "fontSize: " + F(s.fontSize));
                Line(b, 4, "letterSpacing: " + F(s.letterSpacing));
                Line(b, 4, "fillColor: " + Quote(s.fillColor));
                Line(b, 4, "outlineColor: " + Quote(s.outlineColor));
                Line(b, 4, "outlineWidth: " + F(s.outlineWidth));
            }
        }

        private static void WriteButtonStyles(StringBuilder b, List<AtlasButtonStyle> styles)
        {
            Line(b, 0, "buttonStyles:");
            foreach (var s in styles ?? new List<AtlasButtonStyle>())
            {
                Line(b, 2, "- id: " + Quote(s.id));
                Line(b, 4, "textStyleId: " + Quote(s.textStyleId));
                Line(b, 4, "normalRegionId: " + Quote(s.normalRegionId));
                Line(b, 4, "hoverRegionId: " + Quote(s.hoverRegionId));
                Line(b, 4, "pressedRegionId: " + Quote(s.pressedRegionId));
                Line(b, 4, "disabledRegionId: " + Quote(s.disabledRegionId));
            }
        }

        private static void Assign(AtlasManifest m, string section, object current, string key, string value, bool canonical, string block)
        {
            // Before any section, only version keys are read; other top-level keys are ignored.
            if (section == null) { if (key == "schemaVersion" || key == "version") m.schemaVersion = I(value); return; }
            if (section == "source")
            {
                // Source keys are matched whatever the current item is; color and threshold count
                // only inside an alphaKey block.
                if (key == "assetPath" || key == "image") m.source.assetPath = value;
                else if (key == "width") m.source.width = I(value);
                else if (key == "height") m.source.height = I(value);
                else if (key == "hasAlpha") m.source.hasAlpha = B(value);
                else if (key == "contentHash") m.source.contentHash = value;
                else if (block == "alphaKey" && key == "color") m.source.alphaKeyColor = value;
                else if (block == "alphaKey" && key == "threshold") m.source.alphaKeyThreshold = I(value);
                return;
            }
            if (current is AtlasRegion r)
            {
                if (key == "id") r.id = value; else if (key == "displayName") r.displayName = value;
                else if (key == "x") r.rect.x = I(value);
                else if (key == "y") r.rect.y = canonical ? AtlasInterchangeAdapter.FromCanonicalY(I(value), r.rect.height, m.source.height) : I(value);
                else if (key == "width") r.rect.width = I(value);
                else if (key == "height") r.rect.height = I(value);
                else if (key == "usage" || key == "mode") r.usage = value == "nineSlice" || value == "nine-slice" ? AtlasRegionUsage.NineSlice : AtlasRegionUsage.Fixed;
                else if (key == "left" || key == "top" || key == "right" || key == "bottom") AssignInset(r, block, key, I(value));
                else if (key == "safe-notes" || key == "safeNotes") r.safeNotes = value;
                else if (key == "notes") r.notes = value;
                return;
            }
            if (current is AtlasTextStyle s)
            {
                if (key == "id") s.id = value; else if (key == "fontFamily") s.fontFamily = value;
                else if (key == "fontSize") s.fontSize = F(value); else if (key == "letterSpacing") s.letterSpacing = F(value);
                else if (key == "fillColor") s.fillColor = value; else if (key == "outlineColor") s.outlineColor = value;
                else if (key == "outlineWidth") s.outlineWidth = F(value);
                return;
            }
            if (current is AtlasButtonStyle k)
            {
                if (key == "id") k.id = value; else if (key == "textStyleId") k.textStyleId = value;
                else if (key == "normalRegionId") k.normalRegionId = value; else if (key == "hoverRegionId") k.hoverRegionId = value;
                else if (key == "pressedRegionId") k.pressedRegionId = value; else if (key == "disabledRegionId") k.disabledRegionId = value;
            }
        }

        /// <summary>
        /// Inset keys go to the safe box only under a safe block; under slice, under no block or
        /// under any other block they set the border.
        /// </summary>
        private static void AssignInset(AtlasRegion r, string block, string key, int value)
        {
            var safe = block == "safe";
            if (key == "left") { if (safe) r.safe.left = value; else r.border.left = value; }
            else if (key == "top") { if (safe) r.safe.top = value; else r.border.top = value; }
            else if (key == "right") { if (safe) r.safe.right = value; else r.border.right = value; }
            else if (key == "bottom") { if (safe) r.safe.bottom = value; else r.border.bottom = value; }
        }

        private static string Flow(AtlasInsets i)
        {
            return "{ left: " + i.left + ", top: " + i.top + ", right: " + i.right + ", bottom: " + i.bottom + " }";
        }

        private static string Flow(string color, int threshold)
        {
            return "{ color: " + Quote(color) + ", threshold: " + threshold + " }";
        }

        private static void Line(StringBuilder b, int indent, string value) { b.Append(' ', indent).Append(value).Append('\n'); }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled. Null becomes an empty quoted string.
        /// </summary>
        private static string Quote(string value) { return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        private static string Unquote(string value)
        {
            // Values not wrapped in double quotes, such as numbers and inline maps, pass through
            // unchanged.
            if (value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"') return value;
            return value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Parses with the invariant culture; malformed or out-of-range numbers throw and abort
        /// Deserialize.
        /// </summary>
        private static int I(string value) { return int.Parse(value, CultureInfo.InvariantCulture); }

        private static float F(string value) { return float.Parse(value, CultureInfo.InvariantCulture); }

        private static string F(float value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// bool.Parse accepts true or false in any letter case, which matches the lowercase text
        /// Serialize writes, and throws on anything else.
        /// </summary>
        private static bool B(string value) { return bool.Parse(value); }
    }
}
