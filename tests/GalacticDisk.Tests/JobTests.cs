/*
 * Runs each rendering job end to end. A Game is built from definitions made by Def or Volumetric,
 * a scene is loaded, cameras are placed near a body's scaled position and frames are run. The
 * tests then read disks from the cache and draw calls from the cameras' buffers, matching shaders
 * by name under GalacticDisk/. Helpers compare rotations up to sign, compare public fields by
 * reflection and build a tiny image header. The last tests run no frames: they round-trip exported
 * text and load shaders from the embedded bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GalacticDisk;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GalacticDisk.Tests
{
    /// <summary>One short test for each job, from its start through the plug-in's own code.</summary>
    public class JobTests
    {
        /// <summary>
        /// For example, Def("X", "a = 1") gives "X\n{\na = 1\n}\n". The trailing newline lets
        /// several definitions be joined into one file.
        /// </summary>
        internal static string Def(string node, params string[] lines) { return node + "\n{\n" + string.Join("\n", lines) + "\n}\n"; }
        const string Galaxy = "GalacticDiskDefinition";
        /// <summary>
        /// Sits 1500 scaled units behind a body on z, so a camera with default orientation, looking
        /// along +z, faces the body.
        /// </summary>
        static readonly Vector3 Back = new Vector3(0, 0, -1500);

        static List<DrawCall> DrawsWith(Camera camera, string shader)
        {
            // Matches the full shader name, so callers pass only the part after GalacticDisk/.
            return Game.Draws(camera).FindAll(d => d.material.shader.name == "GalacticDisk/" + shader);
        }

        [Fact]
        public void ParticlesGalaxyUploadsStarsAndDrawsBillboardsWithItsTexture()
        {
            // Kerbin uses the default particle texture, while Mun points at an image file that is
            // written below, before the scene loads.
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 3000", "galaxyRadius = 500"),
                Def(Galaxy, "planet = Mun", "starCount = 1000", "galaxyRadius = 300", "usesTexture = true", "texturePath = Tex/dot.png")))
            {
                Directory.CreateDirectory(Path.Combine(game.Root, "GameData", "Tex"));
                File.WriteAllBytes(Path.Combine(game.Root, "GameData", "Tex", "dot.png"), Png(8, 4));
                game.Load(GameScenes.SPACECENTER);
                Camera camera = game.Camera("near", game.Scaled(game.Kerbin) + Back);
                game.Frames(2);
                // starCount sets the particle count directly.
                Assert.Equal(3000, Game.Disk("Kerbin").ps.particleCount);
                Assert.Equal("GalacticDisk default particle", Game.Disk("Kerbin").ownedTexture.name);
                // The width of 8 comes from the header built by Png.
                Assert.Equal(8, Game.Disk("Mun").ownedTexture.width);
                int vertices = 0;
                foreach (DrawCall draw in DrawsWith(camera, "galaxyparticles")) vertices += draw.mesh.vertexCount;
                // Each star is one four-vertex billboard, so both disks together give (3000 +
                // 1000) × 4 = 16000 vertices.
                Assert.Equal(4000 * 4, vertices);
            }
        }

        internal static byte[] Png(int width, int height)
        {
            var data = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0 };
            // Writes width and height at positions 19 and 23. The byte cast keeps only the low
            // eight bits, so only sizes up to 255 come through unchanged.
            data[19] = (byte)width; data[23] = (byte)height;
            return data;
        }

        internal static string Volumetric(string planet, params string[] extra)
        {
            // A small volumetric setup. cloudResolution 64 is the lowest value that escapes the
            // clamp, and extra lines are appended after these.
            var lines = new List<string> { "planet = " + planet, "renderMode = Volumetric", "starCount = 2000", "galaxyRadius = 500",
                "cloudResolution = 64", "dustCloudCount = 40", "starFormingRegionCount = 20" };
            lines.AddRange(extra);
            return Def(Galaxy, lines.ToArray());
        }

        [Fact]
        public void VolumetricGalaxyDrawsVolumeThenStarsWithItsCloudField()
        {
            using (var game = new Game(Volumetric("Kerbin")))
            {
                game.Load(GameScenes.SPACECENTER);
                Camera camera = game.Camera("near", game.Scaled(game.Kerbin) + Back);
                game.Frames(2);
                List<DrawCall> draws = Game.Draws(camera);
                // The volume is drawn first, and every other draw uses the mesh-stars shader.
                Assert.Equal("GalacticDisk/galaxyvolume", draws[0].material.shader.name);
                Assert.True(draws.Count > 1 && draws.TrueForAll(d => d == draws[0] || d.material.shader.name == "GalacticDisk/galaxymeshstars"));
                // The cloud field is a half-float 3D texture whose width follows cloudResolution.
                var field = (Texture3D)draws[0].material.GetTexture("_CloudField");
                Assert.Equal(TextureFormat.RGBAHalf, field.format);
                Assert.Equal(64, field.width);
            }
        }

        [Fact]
        public void RendererVersionTwoSwitchesVolumeShaderAndStructure()
        {
            // Kerbin is volumetric at version 2, and Mun is a Particles galaxy also set to version
            // 2.
            using (var game = new Game(Volumetric("Kerbin", "rendererVersion = 2"), Def(Galaxy, "planet = Mun", "starCount = 500", "rendererVersion = 2")))
            {
                game.Load(GameScenes.SPACECENTER);
                Camera camera = game.Camera("near", game.Scaled(game.Kerbin) + Back);
                game.Frames(2);
                Material volume = DrawsWith(camera, "galaxyvolumev2")[0].material;
                // Only the version 2 volume material exposes _ArmPhaseA.
                Assert.True(volume.HasProperty("_ArmPhaseA"));
                var settings = VolumeConfig.SettingsFor(Game.Disk("Kerbin").config);
                GalaxyStar[] second = GalaxyStarGenerator.Generate(settings, null);
                settings.rendererVersion = 1;
                // Same settings with only the version changed give a different position for the
                // last star (index 1999 of 2000).
                Assert.NotEqual(GalaxyStarGenerator.Generate(settings, null)[1999].position, second[1999].position);
                // A Particles galaxy keeps its version 1 arms.
                settings = VolumeConfig.SettingsFor(Game.Disk("Mun").config);
                settings.rendererVersion = 1;
                // Index 499 is Mun's last star out of 500.
                Assert.Equal(GalaxyStarGenerator.Generate(settings, null)[499].position, Game.Disk("Mun").particles[499].position);
            }
        }

        [Fact]
        public void RingDrawsSingleColourBandInEitherMode()
        {
            // The Kerbin ring uses the default Particles mode and the Mun ring is Volumetric.
            using (var game = new Game(
                Def(RingConfig.NodeName, "planet = Kerbin", "innerRingRadius = 150", "ringRadius = 250", "particleCount = 2000", "color = 0.8, 0.7, 0.6, 0.7"),
                Def(RingConfig.NodeName, "planet = Mun", "renderMode = Volumetric", "innerRingRadius = 100", "ringRadius = 200", "particleCount = 1000", "cloudResolution = 64")))
            {
                game.Load(GameScenes.SPACECENTER);
                Camera camera = game.Camera("near", game.Scaled(game.Kerbin) + Back);
                game.Frames(2);
                ParticleSystem.Particle[] stars = Game.Disk("Kerbin").particles;
                foreach (ParticleSystem.Particle star in stars)
                {
                    // Radius in the x-z plane only, so any height on y is ignored. Every star must
                    // fall between the inner and outer radius and share the first star's colour.
                    float radial = new Vector2(star.position.x, star.position.z).magnitude;
                    Assert.InRange(radial, 150f, 250f);
                    Assert.Equal(stars[0].startColor, star.startColor);
                }
                // The volumetric ring draws its 1000 stars as one mesh of 1000 × 4 vertices.
                Assert.Equal(1000 * 4, DrawsWith(camera, "galaxymeshstars")[0].mesh.vertexCount);
                Material volume = DrawsWith(camera, "galaxyvolume")[0].material;
                // The volume shader is told it draws a ring, with inner radius 100.
                Assert.Equal(1f, volume.GetFloat("_IsRing"));
                Assert.Equal(100f, volume.GetFloat("_InnerRingRadius"));
                Assert.NotEmpty(DrawsWith(camera, "galaxyparticles"));
            }
        }

        [Fact]
        public void FarDisksBecomeOneDotBatchAndNearOnesDrawFarthestFirst()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 500", "galaxyRadius = 500"),
                Def(Galaxy, "planet = Mun", "starCount = 500", "galaxyRadius = 300")))
            {
                game.Load(GameScenes.TRACKSTATION);
                // At 200000 units both disks collapse into dots sharing one batch. The near camera
                // gets full draws ordered farthest first: Mun, further along +z, comes before
                // Kerbin. The away camera faces -z, sees neither disk and gets no buffers.
                Camera far = game.Camera("far", game.Scaled(game.Kerbin) + new Vector3(0, 0, -200000));
                Camera near = game.Camera("near", game.Scaled(game.Kerbin) + Back);
                Camera away = game.Camera("away", game.Scaled(game.Kerbin) + Back);
                away.transform.rotation = Quaternion.Euler(0, 180, 0);
                game.Frames(2);
                DiskRenderOrder.CameraStats stats = DiskRenderOrder.Stats(far);
                Assert.Equal(2, stats.dotDisks);
                Assert.Equal(1, stats.dotBatches);
                Assert.Equal("GalacticDisk distant dot batch", Assert.Single(far.GetCommandBuffers(DiskRenderOrder.DrawEvent)).name);
                CommandBuffer[] buffers = near.GetCommandBuffers(DiskRenderOrder.DrawEvent);
                Assert.Equal(new[] { "GalacticDisk GalacticDisk Mun", "GalacticDisk GalacticDisk Kerbin" }, Array.ConvertAll(buffers, b => b.name));
                Assert.Empty(away.GetCommandBuffers(DiskRenderOrder.DrawEvent));
            }
        }

        [Fact]
        public void DiskFadesInsideItselfAndMoreInsideAnAtmosphereAtNight()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 500", "galaxyRadius = 500",
                "insideOpacityMultiplier = 0.2", "atmosphereOpacityMultiplier = 0.05", "atmosphereNightOpacityMultiplier = 0.5")))
            {
                game.Load(GameScenes.FLIGHT);
                // The sun lies towards -x, so +x of Kerbin is its night side.
                Vector3d flight = game.Kerbin.position + new Vector3d(601000, 0, 0);
                // 601000 from Kerbin's centre is 1000 above its 600000 radius, inside the
                // 70000-deep atmosphere. Mask 1 keeps this local camera off the scaled layer.
                Camera local = game.Camera("flight", flight, 1);
                new GameObject("FlightCamera").AddComponent<FlightCamera>().mainCamera = local;
                // The scaled camera sits at the same point in scaled space and receives the disk's
                // draws.
                Camera scaled = game.Camera("scaled", flight / ScaledSpace.ScaleFactor);
                game.Frames(2);
                // On the night side, 0.1 matches the inside multiplier times the night multiplier:
                // 0.2 × 0.5.
                Assert.Equal(0.1f, Game.Draws(scaled)[0].properties.GetFloat("_OpacityMultiplier"), 3);
                // The camera moves to -x, the day side, where 0.01 matches 0.2 × the atmosphere
                // multiplier 0.05.
                local.transform.position = game.Kerbin.position - new Vector3d(601000, 0, 0);
                game.Frames(1);
                Assert.Equal(0.01f, Game.Draws(scaled)[0].properties.GetFloat("_OpacityMultiplier"), 3);
            }
        }

        [Fact]
        public void DiskTakesItsRotationAndSpinsWithItsPeriod()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 100", "rotationX = 30", "rotationY = 45", "rotationZ = 10", "rotationPeriod = 7")))
            {
                game.Load(GameScenes.SPACECENTER);
                game.Frames(3);
                GalacticDiskObject disk = Game.Disk("Kerbin");
                // Syncs the rotation before reading it.
                disk.SyncRotationForRendering();
                // The spin is the fraction of the current period × 360. For example, at time 10.5
                // with period 7, 1.5 % 1 = 0.5, giving 180 degrees added to rotationY.
                float spin = (float)(Planetarium.GetUniversalTime() / 7 % 1.0 * 360.0);
                // A zero spin would leave the period untested.
                Assert.True(spin > 0);
                AssertRotation(Quaternion.Euler(30, 45 + spin, 10), disk.transform.rotation);
            }
        }

        internal static void AssertRotation(Quaternion expected, Quaternion actual)
        {
            // q and -q are the same rotation.
            float dot = expected.x * actual.x + expected.y * actual.y + expected.z * actual.z + expected.w * actual.w;
            // The threshold allows only tiny float error in either sign.
            Assert.True(Math.Abs(dot) > 0.99999f, expected + " != " + actual);
        }

        [Fact]
        public void DisksAreKeptAcrossScenesHiddenOutsideThemAndRebuiltWhenLost()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 100")))
            {
                game.Load(GameScenes.SPACECENTER);
                game.Frames(1);
                GalacticDiskObject disk = Game.Disk("Kerbin");
                game.Load(GameScenes.EDITOR);
                game.Frames(1);
                // The disk still exists but is hidden in the editor scene.
                Assert.False(disk.gameObject.activeInHierarchy);
                game.Load(GameScenes.TRACKSTATION);
                game.Frames(1);
                // The tracking station gets the same cached object back, active again, with a
                // single cache entry.
                Assert.Same(disk, Game.Disk("Kerbin"));
                Assert.True(disk.gameObject.activeInHierarchy);
                Assert.Equal(1, DiskSceneCache.Count);
                Assert.Contains("Rebound 1 cached disks for TRACKSTATION", game.Log.ToString());
                GameObject lost = disk.renderRoot;
                UnityEngine.Object.Destroy(lost);
                // The test waits 31 frames for a new render root to replace the destroyed one.
                game.Frames(31);
                Assert.True(disk.renderRoot != null && disk.renderRoot != lost);
            }
        }

        [Fact]
        public void MainMenuShowsOptedInGalaxyInsteadOfSkyboxUntilItGoes()
        {
            // Only Mun opts in with randomMainMenuDisk, so it must be the one selected.
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 100"),
                Def(Galaxy, "planet = Mun", "starCount = 100", "randomMainMenuDisk = true", "mainMenuPosition = 0, 0, 1500")))
            {
                // The cube and sky camera carry the skybox control components and are kept, so
                // their state can still be checked after leaving the menu. The sky camera sees
                // only layer 18.
                GameObject cube = game.Keep(GameObject.CreatePrimitive(PrimitiveType.Cube));
                cube.name = "GalaxyCube";
                cube.AddComponent<GalaxyCubeControl>();
                Camera sky = game.Keep(new GameObject("GalaxyCamera")).AddComponent<Camera>();
                sky.gameObject.AddComponent<GalaxyCameraControl>();
                sky.cullingMask = 1 << 18;
                game.Load(GameScenes.MAINMENU);
                Camera menu = game.Camera("menu", Vector3.zero, 1);
                new GameObject("MainMenuEnvLogic").AddComponent<MainMenuEnvLogic>().landscapeCamera = menu;
                game.Frames(2);
                Assert.Equal("Mun", MainMenuGalaxy.Active.SelectedConfig.planet);
                Assert.NotEmpty(DrawsWith(menu, "galaxyparticles"));
                Assert.Empty(Game.Draws(sky));
                // While the galaxy is shown, the skybox cube is hidden and the sky camera clears
                // to a solid colour without drawing disks.
                Assert.False(cube.activeSelf);
                Assert.Equal(CameraClearFlags.SolidColor, sky.clearFlags);
                game.Load(GameScenes.SPACECENTER);
                // These are checked right after Load with no frame run, so the skybox is restored
                // by the scene change itself.
                Assert.True(cube.activeSelf);
                Assert.Equal(CameraClearFlags.Skybox, sky.clearFlags);
            }
        }

        [Fact]
        public void SingularityMaterialsGetTheReplacementShaderAndItsCameraClearsToTransparent()
        {
            using (var game = new Game())
            {
                game.Load(GameScenes.FLIGHT);
                var singularity = new GameObject("Singularity").AddComponent<Singularity.Singularity>();
                var hole = new Singularity.SingularityObject(4f);
                singularity.loadedObjects.Add(hole);
                var seen = new List<CameraClearFlags>();
                // Records the scene camera's clear flags just before it renders. The handler is
                // removed in finally so that no later test sees it.
                Camera.CameraCallback record = c => { if (c.name == "Singularity scene camera") seen.Add(c.clearFlags); };
                Camera.onPreRender += record;
                try { game.Frames(2); } finally { Camera.onPreRender -= record; }
                Assert.Equal("GalacticDisk/galaxysingularity", hole.singularityMaterial.shader.name);
                Assert.Equal(10f, hole.singularityMaterial.GetFloat("blackHoleRadius"));
                // The camera renders with SolidColor, yet its stored flag stays Skybox, so the
                // change lasts only around its render.
                Assert.Equal(CameraClearFlags.SolidColor, seen[seen.Count - 1]);
                Camera sceneCamera = singularity.GetComponentsInChildren<Camera>(true)[0];
                Assert.Equal(CameraClearFlags.Skybox, sceneCamera.clearFlags);
            }
        }

        [Fact]
        public void ConfigEditorReadsDefinitionTextIntoAConfig()
        {
            using (var game = new Game())
            {
                // Keys may be indented.
                ConfigEditorResult result = ConfigEditor.Read("GalacticDiskDefinition\n{\n  planet = Kerbin\n  starCount = 5000\n  renderMode = Volumetric\n}");
                Assert.True(result.IsValid, string.Join("; ", result.errors));
                Assert.Empty(result.warnings);
                Assert.Equal(5000, result.config.starCount);
                Assert.Equal(DiskRenderMode.Volumetric, result.config.renderMode);
                ConfigEditorResult bad = ConfigEditor.Read("GalacticDiskDefinition\n{\n  planet = Kerbin\n  starCount = many\n}");
                Assert.Equal(new[] { "Line 4: starCount: expected a whole number; got 'many'." }, bad.errors.ToArray());
                // A default config has an empty planet, Particles mode and 140000 stars, so only
                // these three fields differ.
                Assert.Equal(new[] { "planet: fields = Kerbin; config = ", "renderMode: fields = Volumetric; config = Particles", "starCount: fields = 5000; config = 140000" },
                    ConfigEditor.Differences(result.config, new GalaxyConfig()).ToArray());
            }
        }

        internal static void AssertSameFields(object expected, object actual)
        {
            // Compares with exact Equals, so exported floats must read back bit for bit.
            // GalaxySettings-typed fields are skipped.
            foreach (FieldInfo field in expected.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (field.FieldType != typeof(GalaxySettings)) Assert.True(Equals(field.GetValue(expected), field.GetValue(actual)), field.Name);
        }

        [Fact]
        public void ExportsReadBackToTheSameValues()
        {
            var ring = RingConfig.Read(ConfigNode.Parse(Def(RingConfig.NodeName, "planet = Kerbin", "innerRingRadius = 12.5", "ringRadius = 40.25",
                "particleCount = 777", "color = 0.1, 0.2, 0.3, 0.4", "particleBrightness = 2.5", "rotationZ = 0.1")).GetNodes(RingConfig.NodeName)[0]);
            // The ring is exported to text and read back as a general config, with values such as
            // 40.25 and 0.1 chosen to test exact float round trips.
            var reread = GalaxyConfig.FromConfigNode(ConfigNode.Parse(RingConfig.Export(ring, "Kerbin")).GetNodes(RingConfig.NodeName)[0]);
            AssertSameFields(ring, reread);
            AssertSameFields(ring.volume, reread.volume);

            var galaxy = new GalaxyConfig { planet = "Mun", distantDotSize = 5.5f, distantFadeDistance = 3 };
            // The preset sets Volumetric mode and a 0.2 inside opacity. The seed and dust colour
            // are changed afterwards to check that edited values are exported too.
            VolumeConfig.ApplyMilkyWayPreset(galaxy);
            Assert.Equal(DiskRenderMode.Volumetric, galaxy.renderMode);
            Assert.Equal(0.2f, galaxy.insideOpacityMultiplier);
            galaxy.volume.seed = 42; galaxy.volume.dustColor = new Color(0.3f, 0.1f, 0.7f, 0.9f);
            // Volume and distant-galaxy exports are spliced into one node body after planet and
            // renderMode.
            string text = "GalacticDiskDefinition\n{\nplanet = Mun\nrenderMode = Volumetric\n" + VolumeConfig.Export(galaxy) + DistantGalaxy.Export(galaxy) + "}";
            GalaxyConfig back = GalaxyConfig.FromConfigNode(ConfigNode.Parse(text).GetNodes("GalacticDiskDefinition")[0]);
            AssertSameFields(galaxy.volume, back.volume);
            // Only the fields that DistantGalaxy lists are compared.
            foreach (string name in DistantGalaxy.Fields)
                Assert.Equal(typeof(GalaxyConfig).GetField(name).GetValue(galaxy), typeof(GalaxyConfig).GetField(name).GetValue(back));
        }

        [Fact]
        public void ShadersLoadFromTheEmbeddedBundleWhenNoFileIsFound()
        {
            string[] names = { "galaxyvolume", "galaxymeshstars", "galaxyparticles", "galaxyvolumev2", "galaxydistant", "galaxysingularity" };
            // The path is never created, so neither folder holds a shader file and loading falls
            // back to the manifest resource stream.
            string empty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Shader[] shaders = GalaxyShaderAssets.LoadShaders(names, "linux", empty, empty, typeof(GalaxyShaderAssets).Assembly.GetManifestResourceStream);
            Assert.Equal(Array.ConvertAll(names, n => "GalacticDisk/" + n), Array.ConvertAll(shaders, s => s.name));
            // Bundles for the other platforms must be embedded as well, under the same prefix.
            foreach (string platform in new[] { "macos", "windows" })
                Assert.NotNull(typeof(GalaxyShaderAssets).Assembly.GetManifestResourceStream(GalaxyShaderAssets.ResourcePrefix + "galacticdisk-" + platform + ".bundle"));
        }
    }
}
