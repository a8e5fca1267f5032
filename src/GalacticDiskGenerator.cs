using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GalacticDisk
{
    /// <summary>
    /// The plug-in's start. It reads the definitions once per game run, builds each disk at its
    /// body in the space center, tracking station and flight scenes, and ticks the scene cache and
    /// the Singularity bridge every frame.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class GalacticDiskGenerator : MonoBehaviour
    {
        static List<GalaxyConfig> definitions;
        /// <summary>
        /// The live root of each definition, so a later scene does not give it a second disk.
        /// </summary>
        static readonly Dictionary<GalaxyConfig, GameObject> cachedDisks = new Dictionary<GalaxyConfig, GameObject>();

        /// <summary>
        /// Builds the disk renderer for config under root, replacing any earlier one. A bad
        /// definition throws ArgumentException before anything is built.
        /// </summary>
        public static void RegenerateDisk(GameObject root, GalaxyConfig config)
        {
            DiskOpacity.Validate(config);
            DistantGalaxy.Validate(config);
            GalacticDiskObject owner = root.GetComponent<GalacticDiskObject>();
            if (owner == null) owner = root.AddComponent<GalacticDiskObject>();
            owner.ReleaseRenderer();
            owner.config = config;
            try
            {
                // The renderers take their parent, root, as the disk root.
                owner.renderRoot = new GameObject("GalacticDisk renderer " + config.planet) { layer = 10 };
                owner.renderRoot.transform.SetParent(root.transform, false);
                if (config.renderMode == DiskRenderMode.Volumetric)
                {
                    owner.volume = owner.renderRoot.AddComponent<VolumetricDiskRenderer>();
                    owner.volume.Initialize(config);
                    return;
                }
                // rendererVersion only affects Volumetric mode, so Particles stars use version 1.
                GalaxySettings settings = VolumeConfig.SettingsFor(config);
                settings.rendererVersion = 1;
                GalaxyStar[] stars = GalaxyStarGenerator.Generate(settings, null);
                owner.particles = new ParticleSystem.Particle[stars.Length];
                // The particle system is paused, so a lifetime that never runs out keeps each star.
                for (int i = 0; i < stars.Length; i++)
                    owner.particles[i] = new ParticleSystem.Particle
                    {
                        position = stars[i].position, startColor = stars[i].color, startSize = stars[i].size,
                        startLifetime = float.MaxValue, remainingLifetime = float.MaxValue
                    };
                owner.ps = owner.renderRoot.AddComponent<ParticleSystem>();
                owner.psR = owner.renderRoot.GetComponent<ParticleSystemRenderer>();
                owner.ownedTexture = ParticleTexture(config);
                owner.material = new Material(GalaxyShaderAssets.LoadParticles()) { mainTexture = owner.ownedTexture };
                owner.UpdateDisk();
                StableParticleRenderer stable = owner.renderRoot.AddComponent<StableParticleRenderer>();
                try
                {
                    stable.Initialize(config, owner.particles, owner.ownedTexture, owner.material.color, owner.psR);
                    owner.stableParticles = stable;
                }
                catch (Exception e)
                {
                    // The particle system's own renderer draws instead, faded per camera by
                    // GalacticDiskObject.
                    Debug.LogWarning("[GalacticDisk] Stable particle renderer failed for \"" + config.planet + "\"; using the particle system renderer: " + e.Message);
                    DestroyImmediate(stable);
                    owner.psR.enabled = true;
                }
            }
            catch
            {
                owner.ReleaseRenderer();
                throw;
            }
        }

        public static void RememberCachedDisk(GameObject root, GalaxyConfig config)
        {
            cachedDisks[config] = root;
        }

        /// <summary>
        /// The image at texturePath when usesTexture is on and it loads, else a small soft round dot.
        /// </summary>
        static Texture2D ParticleTexture(GalaxyConfig config)
        {
            if (config.usesTexture)
            {
                var image = new Texture2D(2, 2) { name = "GalacticDisk " + Path.GetFileName(config.texturePath) };
                try { if (ImageConversion.LoadImage(image, File.ReadAllBytes(config.texturePath))) return image; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                GalacticDiskObject.Release(image);
                Debug.LogWarning("[GalacticDisk] Could not load texture \"" + config.texturePath + "\"; using the default particle texture.");
            }
            const int size = 32;
            var dot = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { name = "GalacticDisk default particle", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Alpha falls from 1 at the centre to 0 at the rim.
                    float dx = (x + .5f) / size * 2f - 1f, dy = (y + .5f) / size * 2f - 1f;
                    float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * size + x] = new Color(1f, 1f, 1f, falloff * falloff);
                }
            dot.SetPixels(pixels);
            dot.Apply();
            return dot;
        }

        static List<GalaxyConfig> ReadDefinitions()
        {
            var configs = new List<GalaxyConfig>();
            foreach (string nodeName in new[] { "GalacticDiskDefinition", RingConfig.NodeName })
                foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(nodeName))
                {
                    try { configs.Add(GalaxyConfig.FromConfigNode(node)); }
                    catch (Exception e)
                    { Debug.LogError("[GalacticDisk] Skipped the definition for \"" + node.GetValue("planet") + "\": " + e.Message); }
                }
            return configs;
        }

        void Start()
        {
            if (definitions == null) definitions = ReadDefinitions();
            if (!DiskSceneCache.IsUsable(HighLogic.LoadedScene)) return;
            foreach (GalaxyConfig config in definitions)
            {
                GameObject live;
                if (cachedDisks.TryGetValue(config, out live) && live != null) continue;
                CelestialBody body = FlightGlobals.GetBodyByName(config.planet);
                // Without a body the definition is tried again in the next such scene.
                if (body == null)
                {
                    if (!config.silenceNoBodyError)
                        Debug.LogError("[GalacticDisk] No celestial body named \"" + config.planet + "\"; its disk is skipped.");
                    continue;
                }
                var root = new GameObject("GalacticDisk " + config.planet) { layer = 10 };
                try
                {
                    RegenerateDisk(root, config);
                    DiskSceneCache.Register(root, body);
                    RememberCachedDisk(root, config);
                }
                catch (Exception e)
                {
                    Debug.LogError("[GalacticDisk] Could not create the disk for \"" + config.planet + "\": " + e);
                    GalacticDiskObject.Release(root);
                }
            }
        }

        void Update()
        {
            DiskSceneCache.Tick();
            SingularityCompatibility.Tick();
        }
    }
}
