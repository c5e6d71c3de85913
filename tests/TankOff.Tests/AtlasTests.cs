/*
 * Builds one atlas manifest with two regions, a text style and a button style, then checks that it
 * survives a YAML round trip and that broken variants are refused. Each test calls Manifest for a
 * fresh copy, so changes made in one check do not leak into the next.
 */
using System;
using System.Collections.Generic;
using Telsalin.Atlas;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>A1: atlas manifest write → read → validate.</summary>
    public class AtlasTests
    {
        /// <summary>
        /// The button region is a nine-slice with border 4 and safe insets of 6 and 5. Its quoted
        /// name and its notes with a backslash, comma and # test escaping. The icon sets no usage
        /// and has empty notes.
        /// </summary>
        private static AtlasManifest Manifest() => new AtlasManifest
        {
            source = new AtlasSource { assetPath = "UI/atlas.png", width = 256, height = 128, hasAlpha = true, contentHash = "abc", alphaKeyColor = "#FF00FF", alphaKeyThreshold = 8 },
            regions = new List<AtlasRegion>
            {
                new AtlasRegion { id = "button", displayName = "Button \"big\"", rect = new AtlasPixelRect(10, 20, 64, 32), usage = AtlasRegionUsage.NineSlice,
                    border = new AtlasInsets { left = 4, top = 4, right = 4, bottom = 4 }, safe = new AtlasInsets { left = 6, top = 5, right = 6, bottom = 5 },
                    safeNotes = "text area", notes = "C:\\art, #1" },
                new AtlasRegion { id = "icon", displayName = "Icon", rect = new AtlasPixelRect(100, 0, 16, 16), notes = "" },
            },
            textStyles = new List<AtlasTextStyle> { new AtlasTextStyle { id = "label", fontFamily = "Inter", fontSize = 18.5f, outlineWidth = 1.5f } },
            buttonStyles = new List<AtlasButtonStyle> { new AtlasButtonStyle { id = "primary", textStyleId = "label", normalRegionId = "button", hoverRegionId = "button", pressedRegionId = "button", disabledRegionId = "icon" } },
        };

        [Fact]
        public void ManifestRoundTripsThroughYamlWithCanonicalY()
        {
            // The manifest is valid here, so Serialize returns text instead of throwing.
            string yaml = AtlasManifestYaml.Serialize(Manifest());
            Assert.Contains("kind: brarivia.uv-atlas", yaml);
            Assert.Contains("y: 76", yaml);   // top-left origin: 128 - 20 - 32

            // Reads the text back into a new manifest.
            AtlasManifest back = AtlasManifestYaml.Deserialize(yaml);
            AtlasRegion button = back.regions[0];
            // The rect comes back as (10, 20) even though the YAML holds y 76, so the flip to the
            // top-left origin is undone on read.
            Assert.Equal(new AtlasPixelRect(10, 20, 64, 32), button.rect);
            Assert.Equal(AtlasRegionUsage.NineSlice, button.usage);
            Assert.Equal(4, button.border.bottom);
            Assert.Equal(6, button.safe.right);
            Assert.Equal("Button \"big\"", button.displayName);
            Assert.Equal("C:\\art, #1", button.notes);
            // The icon never set a usage, and it reads back as Fixed.
            Assert.Equal(AtlasRegionUsage.Fixed, back.regions[1].usage);
            Assert.Equal("#FF00FF", back.source.alphaKeyColor);
            Assert.Equal(8, back.source.alphaKeyThreshold);
            Assert.Equal(18.5f, back.textStyles[0].fontSize);
            Assert.Equal("icon", back.buttonStyles[0].disabledRegionId);
            // Serializing the parsed copy gives identical text, so output is stable across round
            // trips.
            Assert.Equal(yaml, AtlasManifestYaml.Serialize(back));
        }

        [Fact]
        public void InvalidManifestsAreRefusedWithTheFirstError()
        {
            AtlasManifest outside = Manifest();
            // x 250 + width 16 = 266, past the 256-pixel source width.
            outside.regions[1].rect = new AtlasPixelRect(250, 0, 16, 16);
            Assert.Equal("region 'icon' lies outside its source", AtlasManifestValidation.Validate(outside));
            // Serialize refuses the same invalid manifest with an ArgumentException.
            Assert.Throws<ArgumentException>(() => AtlasManifestYaml.Serialize(outside));

            AtlasManifest duplicate = Manifest();
            // Two regions now share the id button.
            duplicate.regions[1].id = "button";
            Assert.Equal("duplicate region id 'button'", AtlasManifestValidation.Validate(duplicate));

            AtlasManifest shallowSafe = Manifest();
            // Left safe inset 2 is less than border 4.
            shallowSafe.regions[0].safe = new AtlasInsets { left = 2, top = 5, right = 6, bottom = 5 };
            Assert.Equal("nine-slice region 'button' has a safe box shallower than its border", AtlasManifestValidation.Validate(shallowSafe));

            // A zero source width in the text makes Deserialize throw a FormatException.
            string yaml = AtlasManifestYaml.Serialize(Manifest()).Replace("width: 256", "width: 0");
            Assert.Throws<FormatException>(() => AtlasManifestYaml.Deserialize(yaml));
        }
    }
}
