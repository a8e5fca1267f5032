/*
 * Loads scenes in a `Game` fixture built from disk definitions made by `Def`, then checks how
 * disks are created, logged, cached and checked for health across scene changes. Further tests
 * cover disk rotation, the main-menu choice and copy of a definition, and the patching and
 * restoring of Singularity materials. The scene cache lives across loads: disks built in one scene
 * are rebound by body name in the next. Lost roots or renderers are rebuilt within 31 frames.
 */
using System;
using GalacticDisk;
using UnityEngine;
using Xunit;
using static GalacticDisk.Tests.JobTests;

namespace GalacticDisk.Tests
{
    /// <summary>The rules of the plug-in's life across scenes, bodies and the stock objects.</summary>
    public class SceneTests
    {
        const string Galaxy = "GalacticDiskDefinition";

        static int Count(string text, string part)
        {
            int count = 0;
            // The search restarts one character past each match, so overlapping occurrences are
            // also counted.
            for (int at = text.IndexOf(part); at >= 0; at = text.IndexOf(part, at + 1)) count++;
            return count;
        }

        [Fact]
        public void StartSkipsMissingBodiesAndBadDefinitionsAndNeverBuildsTwice()
        {
            // Kerbin is valid, Eeloo has no body, Moho has no body with its error silenced, and
            // Mun carries an invalid multiplier.
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 100"), Def(Galaxy, "planet = Eeloo"),
                Def(Galaxy, "planet = Moho", "silenceNoBodyError = true"), Def(Galaxy, "planet = Mun", "atmosphereOpacityMultiplier = -2")))
            {
                game.Load(GameScenes.SPACECENTER);
                game.Frames(1);
                game.Load(GameScenes.FLIGHT);
                game.Frames(1);
                string log = game.Log.ToString();
                // Errors appear once per scene load, two in all, while Kerbin is built once and
                // reused. The cache therefore holds a single disk.
                Assert.Equal(2, Count(log, "Could not create the disk for \"Mun\": System.ArgumentException: atmosphereOpacityMultiplier must be finite and nonnegative."));
                Assert.Equal(2, Count(log, "No celestial body named \"Eeloo\""));
                Assert.DoesNotContain("Moho", log);
                Assert.Equal(1, Count(log, "Updated 100 stars"));
                Assert.Equal(1, DiskSceneCache.Count);
            }
        }

        [Fact]
        public void CacheRebindsByNameRebuildsLostRootsAndForgetsRemovedBodies()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 100"), Def(Galaxy, "planet = Mun", "starCount = 100")))
            {
                game.Load(GameScenes.SPACECENTER);
                game.Frames(1);
                // The next scene brings its own Kerbin under the same name.
                var kerbin = game.Keep(new GameObject("Kerbin")).AddComponent<CelestialBody>();
                kerbin.scaledBody = game.Keep(new GameObject("Kerbin scaled 2"));
                kerbin.scaledBody.transform.position = new Vector3(5, 6, 7);
                FlightGlobals.Bodies[1] = kerbin;
                game.Load(GameScenes.TRACKSTATION);
                Assert.Same(kerbin, Game.Disk("Kerbin").orbitBody);
                Assert.Equal(new Vector3(5, 6, 7), Game.Disk("Kerbin").transform.position);
                GalacticDiskObject lost = Game.Disk("Mun");
                // Destroying a disk's object is noticed within 31 frames, and a fresh disk with
                // its particles replaces it.
                UnityEngine.Object.Destroy(lost.gameObject);
                game.Frames(31);
                GalacticDiskObject rebuilt = Game.Disk("Mun");
                Assert.True(lost == null && rebuilt != null && rebuilt.stableParticles != null);
                // RemoveBody returns the number of disks dropped and destroys their render root.
                // Clear empties the cache and marks the scene not ready.
                Assert.Equal(1, DiskSceneCache.RemoveBody("Mun"));
                Assert.Empty(DiskSceneCache.GetDisks("Mun"));
                Assert.True(rebuilt.renderRoot == null);
                DiskSceneCache.Clear();
                Assert.Equal(0, DiskSceneCache.Count);
                Assert.False(DiskSceneCache.SceneReady);
            }
        }

        [Fact]
        public void RotationAlignsToTheOrbitSpinsAboutTheDiskAxisAndInheritsTheBody()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 10", "alignRotationToOrbit = true", "rotationX = 80"),
                Def(Galaxy, "planet = Mun", "starCount = 10", "rotationX = 90", "spinAroundDiskAxis = true", "rotationPeriod = 10", "inheritBodyRotation = true")))
            {
                game.Kerbin.orbit = new Orbit(30, 0);
                game.Mun.scaledBody.transform.rotation = Quaternion.Euler(0, 0, 45);
                game.Load(GameScenes.SPACECENTER);
                game.Frames(3);
                GalacticDiskObject kerbin = Game.Disk("Kerbin"), mun = Game.Disk("Mun");
                kerbin.SyncRotationForRendering();
                Vector3 up = kerbin.transform.rotation * Vector3.up;
                Assert.True((up - new Vector3(0, 0.8660254f, -0.5f)).magnitude < 1e-4f, up.ToString());
                mun.SyncRotationForRendering();
                // Spin angle is the fraction of the 10-second period elapsed, times 360. For
                // example, at time 25 that is 0.5, giving 180 degrees.
                float spin = (float)(Planetarium.GetUniversalTime() / 10 % 1.0 * 360.0);
                // Body rotation applies first, then the disk tilt, then the spin about the disk's
                // own up axis.
                AssertRotation(Quaternion.Euler(0, 0, 45) * Quaternion.Euler(90, 0, 0) * Quaternion.AngleAxis(spin, Vector3.up), mun.transform.rotation);
            }
        }

        [Fact]
        public void HealthCheckRegeneratesADiskWhoseStableRendererIsGone()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "starCount = 100")))
            {
                game.Load(GameScenes.SPACECENTER);
                game.Frames(1);
                GalacticDiskObject disk = Game.Disk("Kerbin");
                GameObject before = disk.renderRoot;
                // Losing the stable renderer makes the health check build a new render root. In
                // the rebuilt disk `psR` is left disabled.
                UnityEngine.Object.DestroyImmediate(disk.stableParticles);
                game.Frames(31);
                Assert.True(disk.renderRoot != before && disk.stableParticles != null && !disk.psR.enabled);
            }
        }

        [Fact]
        public void MainMenuSkipsADefinitionThatFailsAndLeavesTheSourceUnchanged()
        {
            using (var game = new Game(Def(Galaxy, "planet = Kerbin", "randomMainMenuDisk = true", "mainMenuScale = -1"),
                Def(Galaxy, "planet = Mun", "starCount = 10", "randomMainMenuDisk = yes"),
                Def(Galaxy, "planet = Sun", "starCount = 10", "randomMainMenuDisk = true", "mainMenuScale = 3", "rotationPeriod = 5", "mainMenuRotation = 1, 2, 3")))
            {
                // "yes" does not count as true, so only Kerbin and Sun are eligible. Kerbin's
                // negative scale fails, leaving Sun.
                Assert.Equal(2, MainMenuGalaxy.EligibleDefinitions().Count);
                game.Load(GameScenes.MAINMENU);
                Camera menu = game.Camera("menu", Vector3.zero, 1);
                menu.tag = "MainCamera";
                game.Frames(1);
                GalaxyConfig source = MainMenuGalaxy.Active.SelectedConfig;
                Assert.Equal("Sun", source.planet);
                Assert.Equal(5f, source.rotationPeriod);
                GalaxyConfig shown = MainMenuGalaxy.Active.DiskRoot.GetComponent<GalacticDiskObject>().config;
                // The shown copy takes `mainMenuScale` as its scale and `mainMenuRotation` as its
                // tilt, with its rotation period zeroed. The selected source keeps period 5 and a
                // volume that is not shared with the copy.
                Assert.Equal(new[] { 3f, 0f, 1f, 2f, 3f }, new[] { shown.objectScale, shown.rotationPeriod, shown.rotationX, shown.rotationY, shown.rotationZ });
                Assert.NotSame(source.volume, shown.volume);
                // The menu camera keeps its own layer and gains layer 10.
                Assert.Equal(1 << 10 | 1, menu.cullingMask);
                Assert.Throws<ArgumentException>(() => MainMenuGalaxy.PresentationConfig(new GalaxyConfig { isRing = true }));
            }
        }

        [Fact]
        public void SingularityMaterialsAreRestoredOnClear()
        {
            using (var game = new Game())
            {
                game.Load(GameScenes.FLIGHT);
                var singularity = new GameObject("Singularity").AddComponent<Singularity.Singularity>();
                var hole = new Singularity.SingularityObject(9f);
                singularity.loadedObjects.Add(hole);
                Shader original = hole.singularityMaterial.shader;
                game.Frames(1);
                Assert.Equal(15f, hole.singularityMaterial.GetFloat("blackHoleRadius"));
                singularity.loadedObjects.Add(new Singularity.SingularityObject(1f));
                game.Frames(1);
                // The log counts only the material added after the first frame. The first material
                // was already patched, which shows it is not patched again.
                Assert.Contains("Enabled transparent-background lensing for 1 Singularity materials.", game.Log.ToString());
                Assert.NotSame(original, hole.singularityMaterial.shader);
                // Clear puts back the original shader and the `gravity` value of 9 from
                // construction.
                SingularityCompatibility.Clear();
                Assert.Same(original, hole.singularityMaterial.shader);
                Assert.Equal(9f, hole.singularityMaterial.GetFloat("gravity"));
            }
        }
    }
}
