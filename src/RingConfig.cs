/*
 * Converts ring definition nodes to and from GalaxyConfig through a table that pairs each ring key
 * with the config field it fills. Read starts from default star settings, copies each key present
 * by reflection, reads volume options and opacity, and resolves the texture path. It then flattens
 * the config and its volume settings to an armless, bulgeless band of one colour. Export writes
 * the table back with the given planet name, drops texture keys when no texture is used, and
 * follows with the ring's volume options. Two helpers translate names between the table's columns.
 */
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace GalacticDisk
{
    public static class RingConfig
    {
        public const string NodeName = "GalacticDiskRingDefinition";
        /// <summary>
        /// Only these volume options apply to rings: Read ignores every other option for rings and
        /// Export writes only these.
        /// </summary>
        public static bool IsVolumeOption(string name) { switch(name){
            case "seed": case "starBrightness": case "dustCloudCount": case "dustScattering": case "volumeExposure":
            case "noiseFrequency": case "enableDustClouds": case "minDustCloudSize": case "maxDustCloudSize":
            case "dustCloudThickness": case "dustCloudClumpiness": case "dustOpacity": case "volumeSteps":
            case "dustColor": case "enableVolume": case "volumeIntensity": case "cloudResolution": case "starDustSamples": return true; default: return false; } }
        // Ring definitions call the starBrightness option particleBrightness.
        public static string OptionName(string name) { return name == "starBrightness" ? "particleBrightness" : name; }

        /// <summary>
        /// Maps a ring key to its GalaxyConfig field name, or null when the key is not in the
        /// table.
        /// </summary>
        internal static string SharedFieldName(string field)
        {
            for (int i = 0; i < fields.GetLength(0); i++)
                if (fields[i, 0] == field) return fields[i, 1];
            return null;
        }

        /// <summary>
        /// Reverse lookup: maps a config field to its ring key, or null when the field is not in
        /// the table.
        /// </summary>
        internal static string ConfigFieldName(string field)
        {
            for (int i = 0; i < fields.GetLength(0); i++)
                if (fields[i, 1] == field) return fields[i, 0];
            return null;
        }

        public static GalaxyConfig Read(ConfigNode node)
        {
            // Fields the table fills are seeded from a default GalaxySettings, and the single ring
            // colour starts as the default arm colour.
            var reference = new GalaxySettings();
            var config = new GalaxyConfig
            {
                isRing = true, enableDistantDots = false, starCount = reference.starCount,
                diskThickness = reference.diskThickness, minStarSize = reference.minStarSize,
                maxStarSize = reference.maxStarSize, diskScaleLengthFraction = reference.diskScaleLengthFraction,
                colorInterarm = reference.colorArms
            };
            for (int i = 0; i < fields.GetLength(0); i++)
            {
                string name = fields[i, 0];
                // Keys that are absent keep the defaults set above.
                if (!node.HasValue(name)) continue;
                var field = typeof(GalaxyConfig).GetField(fields[i, 1]);
                // Strings are copied as-is. Other types go through VolumeConfig.TryParse, and a
                // value that fails to parse leaves the field unchanged without any message.
                if (field.FieldType == typeof(string)) field.SetValue(config, node.GetValue(name));
                else { object value; if (VolumeConfig.TryParse(field.FieldType, node.GetValue(name), out value)) field.SetValue(config, value); }
            }
            VolumeConfig.Read(node, config);
            GalaxyConfig.ReadOpacity(node, config);
            // A non-empty texturePath is taken as relative to GameData under the game root. An
            // empty one turns texture use off.
            if (!string.IsNullOrEmpty(config.texturePath)) config.texturePath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", config.texturePath); else config.usesTexture = false;
            // These run after all reading, so any arm, bulge or colour values in the node are
            // overwritten to keep the ring flat and single-coloured.
            config.armCount = 0; config.interarmFraction = 1; config.bulgeFraction = 0;
            config.bulgeScaleX = config.bulgeScaleY = config.bulgeScaleZ = 0;
            config.colorBulge = config.colorArms = config.armHighlightColor = config.colorInterarm;
            config.armHighlightChance = 0; Configure(config.volume);
            return config;
        }

        // A ring is a flat, unstructured band: no arms, bulge or bar, no logarithmic
        // arms, no star-forming regions and a single colour.
        public static void Configure(GalaxySettings volume)
        {
            // The ring colour is copied into every other colour slot, which is why colorInterarm
            // must be set before this runs.
            volume.armCount = 0; volume.interarmFraction = 1;
            volume.bulgeFraction = 0; volume.bulgeScaleX = volume.bulgeScaleY = volume.bulgeScaleZ = 0;
            volume.enableBar = false; volume.enableStarFormation = false; volume.logarithmicArms = false;
            volume.armHighlightChance = 0; volume.dustArmBias = 0; volume.dustLaneStrength = 1f;
            volume.colorBulge = volume.colorArms = volume.armHighlightColor = volume.colorInterarm;
        }

        public static string Export(GalaxyConfig config, string planetName)
        {
            // The node opens with renderMode, then the table keys in table order.
            var text = new StringBuilder(NodeName + "\n{\n");
            text.Append("    renderMode = ").Append(config.renderMode).Append('\n');
            for (int i = 0; i < fields.GetLength(0); i++)
            {
                string name = fields[i, 0];
                // The planet key is written from the argument rather than from the config.
                object value = name == "planet" ? planetName : typeof(GalaxyConfig).GetField(fields[i, 1]).GetValue(config);
                if ((name == "usesTexture" || name == "texturePath") && !config.usesTexture) continue;
                text.Append("    ").Append(name).Append(" = ").Append(VolumeConfig.Format(value)).Append('\n');
            }
            // Volume options follow the table keys, with starBrightness written under its ring
            // name.
            foreach (FieldInfo field in VolumeConfig.OptionFields) if (IsVolumeOption(field.Name)) text.Append("    ").Append(OptionName(field.Name)).Append(" = ").Append(VolumeConfig.Format(field.GetValue(config.volume))).Append('\n');
            return text.Append('}').ToString();
        }

        /// <summary>
        /// Column 0 is the ring node key and column 1 the GalaxyConfig field name. Row order sets
        /// both read order and export order. Every column-1 name must be a field of GalaxyConfig,
        /// because Read and Export fetch it without a null check.
        /// </summary>
        static readonly string[,] fields = {
            { "planet", "planet" }, { "silenceNoBodyError", "silenceNoBodyError" }, { "innerRingRadius", "innerRingRadius" },
            { "ringRadius", "galaxyRadius" }, { "ringThickness", "diskThickness" },
            { "insideOpacityMultiplier", "insideOpacityMultiplier" }, { "atmosphereOpacityMultiplier", "atmosphereOpacityMultiplier" }, { "atmosphereNightOpacityMultiplier", "atmosphereNightOpacityMultiplier" },
            { "enableDistantDots", "enableDistantDots" }, { "distantDotStartPixels", "distantDotStartPixels" }, { "distantDotEndPixels", "distantDotEndPixels" }, { "distantDotSize", "distantDotSize" }, { "distantDotBrightness", "distantDotBrightness" }, { "distantFadeDistance", "distantFadeDistance" },
            { "objectScale", "objectScale" }, { "renderScale", "renderScale" }, { "particleCount", "starCount" },
            { "minParticleSize", "minStarSize" }, { "maxParticleSize", "maxStarSize" },
            { "diskScaleLengthFraction", "diskScaleLengthFraction" }, { "color", "colorInterarm" },
            { "rotationX", "rotationX" }, { "rotationY", "rotationY" }, { "rotationZ", "rotationZ" },
            { "alignRotationToOrbit", "alignRotationToOrbit" }, { "inheritBodyRotation", "inheritBodyRotation" },
            { "rotationPeriod", "rotationPeriod" }, { "spinAroundDiskAxis", "spinAroundDiskAxis" },
            { "usesTexture", "usesTexture" }, { "texturePath", "texturePath" }
        };
    }
}
