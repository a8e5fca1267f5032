using System.IO;
using System.Reflection;
using UnityEngine;

namespace GalacticDisk
{
    /// <summary>
    /// One disk definition. The fields shared with GalaxySettings keep its names, types and
    /// defaults, because VolumeConfig.SettingsFor copies them across by reflection; every other
    /// GalaxySettings field is a volume option kept in volume.
    /// </summary>
    public class GalaxyConfig
    {
        public string planet;
        public bool silenceNoBodyError;
        public DiskRenderMode renderMode = DiskRenderMode.Particles;
        public float objectScale = 1f, renderScale = 1f;
        public float rotationX, rotationY, rotationZ, rotationPeriod;
        public bool alignRotationToOrbit, inheritBodyRotation, spinAroundDiskAxis;
        public bool usesTexture;
        public string texturePath = "";
        // A multiplier of 1 skips that fade (DiskOpacity.Evaluate).
        public float insideOpacityMultiplier = 1f, atmosphereOpacityMultiplier = 1f, atmosphereNightOpacityMultiplier = 1f;
        public bool enableDistantDots = true;
        // These defaults pass DistantGalaxy.Validate; a fade distance of 0 turns the distance fade off.
        public float distantDotStartPixels = 64f, distantDotEndPixels = 16f, distantDotSize = 4f,
            distantDotBrightness = 1f, distantFadeDistance = 0f;
        public float mainMenuScale = 1f;
        public Vector3 mainMenuPosition, mainMenuRotation;
        public bool randomMainMenuDisk;

        public bool isRing;
        public float innerRingRadius;
        public int starCount = 140000;
        public float galaxyRadius = 100f, diskThickness = 5.5f, minStarSize = .055f, maxStarSize = .19f,
            diskScaleLengthFraction = .32f;
        public int armCount = 4;
        public float interarmFraction = .30f, bulgeFraction = .16f, bulgeScaleX = 7.5f, bulgeScaleY = 3.5f,
            bulgeScaleZ = 7.5f;
        public Color colorBulge = new Color(1, .76f, .4f, 1), colorArms = new Color(.62f, .76f, 1, .8f),
            colorInterarm = new Color(.88f, .82f, .68f, .65f), armHighlightColor = new Color(1, .38f, .53f, .85f);
        public float armHighlightChance = .035f;

        public GalaxySettings volume = new GalaxySettings();

        /// <summary>A copy that shares no state with this config.</summary>
        public GalaxyConfig Copy()
        {
            var copy = (GalaxyConfig)MemberwiseClone();
            copy.volume = volume.Snapshot();
            return copy;
        }

        /// <summary>
        /// Reads a GalacticDiskDefinition the way RingConfig.Read reads a ring node, which goes to
        /// RingConfig.Read. Values that fail to parse keep their defaults.
        /// </summary>
        public static GalaxyConfig FromConfigNode(ConfigNode node)
        {
            if (node.name == RingConfig.NodeName) return RingConfig.Read(node);
            var config = new GalaxyConfig();
            foreach (FieldInfo field in typeof(GalaxyConfig).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // The volume options and renderMode are read by VolumeConfig.Read, and isRing comes
                // from the node name.
                if (field.Name == "volume" || field.Name == "isRing" || field.Name == "renderMode" || !node.HasValue(field.Name)) continue;
                object value;
                if (field.FieldType == typeof(string)) field.SetValue(config, node.GetValue(field.Name));
                else if (VolumeConfig.TryParse(field.FieldType, node.GetValue(field.Name), out value)) field.SetValue(config, value);
            }
            VolumeConfig.Read(node, config);
            ReadOpacity(node, config);
            // texturePath is given relative to GameData. An empty path turns the texture off.
            if (!string.IsNullOrEmpty(config.texturePath)) config.texturePath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", config.texturePath); else config.usesTexture = false;
            return config;
        }

        /// <summary>
        /// Reads the opacity multipliers present in node. A bad one is kept, for ConfigEditor to
        /// list and for the disk's build to refuse.
        /// </summary>
        public static void ReadOpacity(ConfigNode node, GalaxyConfig config)
        {
            foreach (string name in DiskOpacity.Fields)
            {
                object value;
                if (node.HasValue(name) && VolumeConfig.TryParse(typeof(float), node.GetValue(name), out value))
                    typeof(GalaxyConfig).GetField(name).SetValue(config, value);
            }
        }
    }
}
