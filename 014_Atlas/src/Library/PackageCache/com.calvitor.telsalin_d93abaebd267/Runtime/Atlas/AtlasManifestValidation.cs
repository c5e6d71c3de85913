/*
 * Checks a manifest for problems that make it unusable and returns a message for the first one
 * found, or null when it passes. The checks run in a fixed order: the manifest itself, then schema
 * version, then source size, then each region in list order, so the message reflects the earliest
 * failing rule. Text and button styles are not inspected. The YAML writer and reader both call
 * this, so a manifest that fails here can be neither serialized nor returned from parsing.
 */
using System;
using System.Collections.Generic;

namespace Telsalin.Atlas
{
    public static class AtlasManifestValidation
    {
        public static string Validate(AtlasManifest manifest)
        {
            if (manifest == null) return "manifest is required";
            if (manifest.schemaVersion != AtlasManifest.CurrentSchemaVersion)
                return "unsupported schemaVersion '" + manifest.schemaVersion + "'";
            if (manifest.source == null || manifest.source.width <= 0 || manifest.source.height <= 0)
                return "source width and height are required";

            // Ordinal comparison, so ids that differ only in letter case count as distinct.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var region in manifest.regions ?? new List<AtlasRegion>())
            {
                if (region == null || string.IsNullOrWhiteSpace(region.id)) return "every region requires an id";
                if (!seen.Add(region.id)) return "duplicate region id '" + region.id + "'";
                if (!region.rect.IsValid) return "region '" + region.id + "' has an invalid rect";
                // Edges may touch the source border: with a source width of 256, x 224 and width
                // 32 end at 256 and pass, while x 225 fails.
                if (region.rect.x + region.rect.width > manifest.source.width ||
                    region.rect.y + region.rect.height > manifest.source.height)
                    return "region '" + region.id + "' lies outside its source";
                // Strict less-than keeps at least one pixel column and row between the borders; a
                // 32-wide rect allows left plus right of at most 31.
                if (region.usage == AtlasRegionUsage.NineSlice &&
                    (region.border.left < 0 || region.border.top < 0 ||
                        region.border.right < 0 || region.border.bottom < 0 ||
                        region.border.left + region.border.right >= region.rect.width ||
                        region.border.top + region.border.bottom >= region.rect.height))
                    return "nine-slice region '" + region.id + "' has invalid borders";
                if (region.safe.left < 0 || region.safe.top < 0 || region.safe.right < 0 || region.safe.bottom < 0)
                    return "region '" + region.id + "' has a negative safe inset";
                // An all-zero safe box means none, so the area and border rules below apply only
                // when some side is set.
                if (region.safe.left != 0 || region.safe.top != 0 || region.safe.right != 0 || region.safe.bottom != 0)
                {
                    if (region.safe.left + region.safe.right >= region.rect.width ||
                        region.safe.top + region.safe.bottom >= region.rect.height)
                        return "region '" + region.id + "' has a safe box with no area";
                    if (region.usage == AtlasRegionUsage.NineSlice &&
                        (region.safe.left < region.border.left || region.safe.top < region.border.top ||
                            region.safe.right < region.border.right || region.safe.bottom < region.border.bottom))
                        return "nine-slice region '" + region.id + "' has a safe box shallower than its border";
                }
            }
            return null;
        }
    }
}
