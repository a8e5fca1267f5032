/*
 * Checks how definition text is read, checked and exported. ConfigEditor.Read turns text into a
 * result that carries errors, warnings and a config. Differences compares two configs field by
 * field. GalaxySettings.Validate and the config readers either clamp bad values or throw. Read
 * wraps every editor call in a fresh Game so that planet names resolve against the test bodies
 * Sun, Kerbin and Mun, while Node parses text with no game at all. The tests pin exact message
 * text and order, so rewording any message breaks them.
 */
using System;
using GalacticDisk;
using UnityEngine;
using Xunit;

namespace GalacticDisk.Tests
{
    /// <summary>The rules of reading, checking and exporting definitions.</summary>
    public class ConfigTests
    {
        /// <summary>
        /// The Game is disposed as soon as Read returns, so the tests only inspect the result's
        /// lists and config values afterwards.
        /// </summary>
        static ConfigEditorResult Read(string text) { using (new Game()) return ConfigEditor.Read(text); }
        /// <summary>
        /// Returns only the first top-level node of the parsed text.
        /// </summary>
        static ConfigNode Node(string text) { return ConfigNode.Parse(text).GetNodes()[0]; }

        [Fact]
        public void EditorReportsStructuralErrorsWithTheirLines()
        {
            Assert.Equal(new[] { "Line 1: expected GalacticDiskDefinition or GalacticDiskRingDefinition.", "Line 3: nested nodes are not supported here.",
                "Line 4: expected key = value.", "Line 5: duplicate key 'planet'.", "Missing closing brace." },
                Read("Galaxy\n{ planet = Kerbin\n{\njunk\nplanet = Mun").errors.ToArray());
            Assert.Equal(new[] { "Line 4: only one definition is allowed in this editor." },
                Read("GalacticDiskDefinition\n{\n}\nGalacticDiskDefinition { }").errors.ToArray());
            // An open quote leaves no complete node, so both the quote and the missing definition
            // are reported.
            Assert.Equal(new[] { "Unclosed quotation mark.", "Enter one complete GalacticDiskDefinition or GalacticDiskRingDefinition node." },
                Read("\"GalacticDiskDefinition").errors.ToArray());
        }

        [Fact]
        public void EditorListsEveryBadValueAndRefusesBadOpacity()
        {
            Assert.Equal(new[] { "Line 3: galaxyRadius: expected a finite number; got 'NaN'.", "Line 4: renderMode: expected Particles or Volumetric; got '7'.",
                "Line 5: colorArms: expected three or four finite RGB(A) values; got '1, 2'." },
                Read("GalacticDiskDefinition {\nplanet = Kerbin\ngalaxyRadius = NaN\nrenderMode = 7\ncolorArms = 1, 2\n}").errors.ToArray());
            // These messages carry no line number because they check values after parsing. Eeloo
            // is not among the game's bodies, which is why the planet is refused.
            Assert.Equal(new[] { "planet: select an existing celestial body.", "galaxyRadius must be positive.", "insideOpacityMultiplier must be finite and nonnegative." },
                Read("GalacticDiskDefinition {\nplanet = Eeloo\ngalaxyRadius = -3\ninsideOpacityMultiplier = -1\n}").errors.ToArray());
        }

        [Fact]
        public void EditorWarnsOfUnknownKeysAndMapsLegacyOnes()
        {
            // foo is unknown, color1 and color2 are legacy keys, and bulgeRadius feeds the bulge
            // scales.
            ConfigEditorResult result = Read("GalacticDiskDefinition {\nplanet = Kerbin\nfoo = 1\ncolor1 = 1, 0, 0\ncolor2 = 0, 1, 0, 0.5\nbulgeRadius = 2\nbulgeScaleY = 1\n}");
            // Warnings alone leave a result valid.
            Assert.True(result.IsValid);
            Assert.Contains("Line 3: unknown key 'foo' is ignored and will be removed by Save to config.", result.warnings);
            Assert.Contains("color1 is deprecated; Save to config writes the replacement fields.", result.warnings);
            // color1 fills both colorArms and colorBulge, and because it has three values its
            // alpha becomes 1. color2 keeps its 0.5 alpha as colorInterarm.
            Assert.Equal(new Color(1, 0, 0, 1), result.config.colorArms);
            Assert.Equal(new Color(1, 0, 0, 1), result.config.colorBulge);
            Assert.Equal(new Color(0, 1, 0, 0.5f), result.config.colorInterarm);
            // bulgeRadius = 2 sets X and Z to 2, while bulgeScaleY = 1 keeps Y at 1.
            Assert.Equal(new Vector3(2, 1, 2), new Vector3(result.config.bulgeScaleX, result.config.bulgeScaleY, result.config.bulgeScaleZ));
        }

        [Fact]
        public void EditorUsesRingKeyNamesForRings()
        {
            // Ring keys land on shared fields: ringRadius goes to galaxyRadius, particleCount to
            // starCount, and particleBrightness to volume.starBrightness. The galaxy key starCount
            // is unknown in a ring and only draws a warning.
            ConfigEditorResult ring = Read("GalacticDiskRingDefinition {\nplanet = Kerbin\nringRadius = 40\ninnerRingRadius = 10\nparticleCount = 900\nstarCount = 5\nparticleBrightness = 3\n}");
            Assert.True(ring.IsValid, string.Join("; ", ring.errors));
            Assert.Equal(new[] { "Line 6: unknown key 'starCount' is ignored and will be removed by Save to config." }, ring.warnings.ToArray());
            // The value 900 comes from particleCount, not from the ignored starCount line.
            Assert.Equal(900, ring.config.starCount);
            Assert.Equal(40f, ring.config.galaxyRadius);
            Assert.Equal(3f, ring.config.volume.starBrightness);
            // An inner radius equal to the outer one is refused, so it must be strictly smaller.
            Assert.Equal(new[] { "innerRingRadius must be nonnegative and smaller than ringRadius." },
                Read("GalacticDiskRingDefinition {\nplanet = Kerbin\nringRadius = 40\ninnerRingRadius = 40\n}").errors.ToArray());
        }

        [Fact]
        public void EditorReportsClampsByMode()
        {
            // No renderMode line means the default Particles mode, so the value is kept and the
            // editor only warns about the Volumetric cap of 12.
            Assert.Equal(new[] { "armCount would be clamped in Volumetric mode: 20 -> 12." },
                Read("GalacticDiskDefinition {\nplanet = Kerbin\narmCount = 20\n}").warnings.ToArray());
            // In Volumetric mode a resolution below 64 is raised to 64.
            Assert.Equal(new[] { "cloudResolution is clamped for rendering: 10 -> 64." },
                Read("GalacticDiskDefinition {\nplanet = Kerbin\nrenderMode = Volumetric\ncloudResolution = 10\n}").warnings.ToArray());
        }

        [Fact]
        public void DifferencesReportsTheDefinitionKindFirst()
        {
            var ring = RingConfig.Read(Node("GalacticDiskRingDefinition {\nplanet = Kerbin\n}"));
            var differences = ConfigEditor.Differences(ring, new GalaxyConfig { planet = "Kerbin" });
            // The definition kind is the first difference listed. Because planet matches, no
            // difference line starts with planet.
            Assert.Equal("definition: fields = GalacticDiskRingDefinition; config = GalacticDiskDefinition", differences[0]);
            Assert.DoesNotContain(differences, d => d.StartsWith("planet"));
        }

        [Fact]
        public void ValidateClampsAndRefusesBadVersionsAndRingRadii()
        {
            // A minimum above the maximum and out-of-range colour channels are set on purpose to
            // exercise the clamps.
            var settings = new GalaxySettings { armCount = 20, cloudResolution = 10, minStarSize = 0.5f, maxStarSize = 0.1f, colorArms = new Color(2, -1, 0.5f, 3) };
            settings.Validate();
            // armCount is capped at 12 and cloudResolution raised to 64. maxStarSize is lifted to
            // minStarSize (0.5), and each colour channel is clamped to 0..1, so (2, -1, 0.5, 3)
            // becomes (1, 0, 0.5, 1).
            Assert.Equal(12, settings.armCount);
            Assert.Equal(64, settings.cloudResolution);
            Assert.Equal(0.5f, settings.maxStarSize);
            Assert.Equal(new Color(1, 0, 0.5f, 1), settings.colorArms);
            // Unlike the clamps, an unknown renderer version, a NaN inner ring radius, or an inner
            // radius of 100 with the default ring size each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new GalaxySettings { rendererVersion = 3 }.Validate());
            Assert.Throws<ArgumentException>(() => new GalaxySettings { isRing = true, innerRingRadius = float.NaN }.Validate());
            Assert.Throws<ArgumentException>(() => new GalaxySettings { isRing = true, innerRingRadius = 100 }.Validate());
        }

        [Fact]
        public void RingsReadOnlyTheirOptionsAndKeepTheirStructureForced()
        {
            // The ring node also carries galaxy-only keys (renderMode, rendererVersion,
            // armTightness, enableBar) to show that a ring reads only its own options.
            GalaxyConfig ring = GalaxyConfig.FromConfigNode(Node("GalacticDiskRingDefinition {\nplanet = Kerbin\nrenderMode = Volumetric\nrendererVersion = 2\narmTightness = 3\nenableBar = true\nringRadius = 50\ninnerRingRadius = 20\ncolor = 0.5, 0.5, 0.5, 1\n}"));
            Assert.True(ring.isRing);
            Assert.False(ring.enableDistantDots);
            Assert.Equal(new GalaxySettings().armTightness, ring.volume.armTightness);
            // SettingsFor forces the ring structure regardless of what the node said: version 1,
            // no arms, no bar or star formation, and the single ring colour also used as
            // colorBulge.
            GalaxySettings settings = VolumeConfig.SettingsFor(ring);
            Assert.Equal(1, settings.rendererVersion);
            Assert.Equal(0, settings.armCount);
            Assert.False(settings.enableBar || settings.enableStarFormation);
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1), settings.colorBulge);
        }

        [Fact]
        public void GalaxyDefinitionsReadEachFieldUnderItsName()
        {
            using (var game = new Game())
            {
                // Each odd value tests a fallback. isRing inside a galaxy node is ignored, an
                // unknown renderMode falls back to Particles with a logged warning, and the
                // unreadable starCount keeps its default of 140000.
                GalaxyConfig config = GalaxyConfig.FromConfigNode(Node("GalacticDiskDefinition {\nplanet = Mun\nisRing = true\nrenderMode = Sideways\nstarCount = lots\narmCount = 2\nseed = 7\nmainMenuPosition = 1, 2, 3\nusesTexture = true\ntexturePath = a/b.png\natmosphereNightOpacityMultiplier = 0.25\n}"));
                Assert.False(config.isRing);
                Assert.Equal(DiskRenderMode.Particles, config.renderMode);
                Assert.Contains("WARNING: [GalacticDisk] Unknown renderMode; using Particles.", game.Log.ToString());
                Assert.Equal(140000, config.starCount);
                Assert.Equal(2, config.armCount);
                Assert.Equal(7, config.volume.seed);
                Assert.Equal(new Vector3(1, 2, 3), config.mainMenuPosition);
                // texturePath is resolved against GameData under the game root.
                Assert.Equal(System.IO.Path.Combine(game.Root, "GameData", "a/b.png"), config.texturePath);
                Assert.Equal(0.25f, config.atmosphereNightOpacityMultiplier);
                // Without a texturePath, usesTexture = true does not survive.
                Assert.False(GalaxyConfig.FromConfigNode(Node("GalacticDiskDefinition {\nusesTexture = true\n}")).usesTexture);
            }
        }
    }
}
