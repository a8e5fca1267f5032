/*
 * Checks the drawing rules of the disk plug-in through its static helpers and small scene
 * fixtures: settings validation, detail chosen from projected size, the dot colour, side-plane
 * culling, opacity inside the disk and the atmosphere, command-buffer ordering and dot batching,
 * the shared cloud-field cache, and the shader bundle search. Tests that create scene objects run
 * inside a `Game` scope. The `Camera` and `Disk` helpers give every disk a root at a chosen
 * position with a drawer child. Each call under test takes either that drawer or that root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalacticDisk;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GalacticDisk.Tests
{
    /// <summary>The rules that the drawing rests on: distance, culling, fading, ordering, the cloud field, shaders.</summary>
    public class RenderingTests
    {
        /// <summary>
        /// Empty component that only marks a renderer object; `DiskRenderOrder` receives it, and
        /// other calls receive its parent as the disk root.
        /// </summary>
        sealed class Drawer : MonoBehaviour { }

        static Camera Camera(Vector3 position)
        {
            var camera = new GameObject("camera").AddComponent<Camera>();
            // Only layer 10 reaches this camera. The huge far plane keeps every test distance, up
            // to 1500 here, inside the frustum.
            camera.transform.position = position; camera.farClipPlane = 1e7f; camera.cullingMask = 1 << 10;
            return camera;
        }

        static Drawer Disk(Vector3 position)
        {
            var root = new GameObject("root " + position);
            root.transform.position = position;
            // SetParent with false keeps the child's zero local position, so the drawer sits
            // exactly at the root's position.
            var drawer = new GameObject("renderer").AddComponent<Drawer>();
            drawer.transform.SetParent(root.transform, false);
            return drawer;
        }

        [Fact]
        public void DistantDotSettingsAreChecked()
        {
            // Each call breaks one field. The plain default config on the last line must pass, so
            // every rejection comes from that single field.
            Assert.Throws<ArgumentException>(() => DistantGalaxy.Validate(new GalaxyConfig { distantDotStartPixels = 16 }));
            Assert.Throws<ArgumentException>(() => DistantGalaxy.Validate(new GalaxyConfig { distantDotSize = 17 }));
            Assert.Throws<ArgumentException>(() => DistantGalaxy.Validate(new GalaxyConfig { distantDotBrightness = float.NaN }));
            DistantGalaxy.Validate(new GalaxyConfig());
        }

        [Fact]
        public void DetailFollowsProjectedSizeBetweenTheThresholds()
        {
            using (new Game())
            {
                var config = new GalaxyConfig();
                var distant = new DistantGalaxy(config);
                Camera camera = Camera(Vector3.zero);
                var view = new DistantGalaxy.View();
                var extents = new Vector3(10, 0, 0);
                // Pixels = radius * m11 * 1080 / distance, with m11 = 1.732 at 60 degrees.
                Func<float, float> detail = distance =>
                {
                    // Every call places a fresh disk at the given distance on the view axis and
                    // reuses the same View, so Evaluate overwrites `detail` and `pixels` each
                    // time.
                    Transform root = Disk(new Vector3(0, 0, distance)).transform.parent;
                    distant.Evaluate(camera, root, extents, view);
                    return view.detail;
                };
                // With radius 10 the disk spans about 74.8 pixels at 250, 37.4 at 500 and 12.5 at
                // 1500. Full detail, a blend and no detail therefore bracket the two thresholds.
                Assert.Equal(1f, detail(250));
                Assert.Equal(0f, detail(1500));
                Assert.InRange(detail(500), 0.01f, 0.99f);
                // At distance 5 the camera lies within the 10-unit extent. Detail is then full,
                // and the View reports -1 pixels instead of a projected size.
                Assert.Equal(1f, detail(5));
                Assert.Equal(-1, view.pixels);
                distant.Dispose();
            }
        }

        [Fact]
        public void DotColourIsTheAreaWeightedStarColour()
        {
            using (new Game())
            {
                var distant = new DistantGalaxy(new GalaxyConfig { distantDotBrightness = 2 });
                // The sizes 1 and 3 weigh in by area, 1 and 9 out of 10, giving 0.1 red and 0.9
                // blue. Brightness 2 times the 0.5 argument comes to 1, so the asserted colour is
                // left unscaled.
                distant.AddStar(new Color(1, 0, 0, 1), 1);
                distant.AddStar(new Color(0, 0, 1, 1), 3);
                DistantGalaxy.DrawData dot;
                Assert.True(distant.TryGetDraw(Camera(Vector3.zero), new DistantGalaxy.View { detail = 0, fade = 1, diameter = 8 }, 0.5f, out dot));
                Assert.Equal(new Color(0.1f, 0, 0.9f, 1), dot.light);
                // At full detail no dot is drawn. With `enableDistantDots` off, no dot is drawn
                // even at zero detail.
                Assert.False(distant.TryGetDraw(Camera(Vector3.zero), new DistantGalaxy.View { detail = 1, fade = 1 }, 1, out dot));
                distant.Dispose();
                Assert.False(new DistantGalaxy(new GalaxyConfig { enableDistantDots = false }).TryGetDraw(Camera(Vector3.zero), new DistantGalaxy.View { detail = 0, fade = 1 }, 1, out dot));
            }
        }

        [Fact]
        public void VisibilityKeepsSpheresInsideTheSidePlanesAndNotBehind()
        {
            using (new Game())
            {
                Camera camera = Camera(Vector3.zero);
                Func<Vector3, bool> visible = p => DiskVisibility.IsVisible(camera, Disk(p).transform.parent, Vector3.one, 1);
                Assert.True(visible(new Vector3(0, 0, 100)));
                Assert.False(visible(new Vector3(0, 0, -100)));
                Assert.False(visible(new Vector3(1000, 0, 100)));
                // A radius-1 sphere centred 0.5 behind the camera still encloses it, so it counts
                // as visible despite lying behind.
                Assert.True(visible(new Vector3(0, 0, -0.5f)));
                // A radius of 1000 makes the sphere cross the side plane that culled the same
                // position with radius 1.
                Assert.True(DiskVisibility.IsVisible(camera, Disk(new Vector3(1000, 0, 100)).transform.parent, Vector3.one, 1000));
            }
        }

        [Fact]
        public void InsideWeightFollowsTheDiskBandAndThickness()
        {
            var ring = new GalaxyConfig { isRing = true, galaxyRadius = 100, innerRingRadius = 50, diskThickness = 2, bulgeFraction = 0 };
            // Ring band 50 to 100 with thickness 2: the hole at 20 is outside, 75 in the plane is
            // inside, and 5 above the band is outside.
            Assert.Equal(0f, DiskOpacity.InsideWeight(ring, new Vector3(20, 0, 0)));
            Assert.Equal(1f, DiskOpacity.InsideWeight(ring, new Vector3(0, 0, 75)));
            Assert.Equal(0f, DiskOpacity.InsideWeight(ring, new Vector3(75, 5, 0)));
            var galaxy = new GalaxyConfig { galaxyRadius = 100, diskThickness = 2 };
            // The default galaxy still counts a point 5 above its centre as inside. The ring, with
            // its bulge fraction set to zero, drops a point at that height.
            Assert.Equal(1f, DiskOpacity.InsideWeight(galaxy, new Vector3(0, 5, 0)));
            Assert.Equal(0f, DiskOpacity.InsideWeight(galaxy, new Vector3(150, 0, 0)));
        }

        [Fact]
        public void AtmosphereFadesByDepthAndDaylight()
        {
            using (var game = new Game())
            {
                var config = new GalaxyConfig { atmosphereOpacityMultiplier = 0.2f, atmosphereNightOpacityMultiplier = 0.6f };
                Vector3d up = new Vector3d(0, 600000, 0), sunward = new Vector3d(-600000, 0, 0);
                // At one body-radius-scale distance the sunward side gives the day value 0.2 and
                // the far side the night value 0.6. The point above, halfway round, gives their
                // mean 0.4. At 1.2 times that distance the multiplier is 1, so the atmosphere no
                // longer dims the disk.
                Assert.Equal(0.2f, DiskOpacity.AtmosphereMultiplier(config, game.Kerbin.position + sunward), 4);
                Assert.Equal(0.6f, DiskOpacity.AtmosphereMultiplier(config, game.Kerbin.position - sunward), 4);
                Assert.Equal(0.4f, DiskOpacity.AtmosphereMultiplier(config, game.Kerbin.position + up), 3);
                Assert.Equal(1f, DiskOpacity.AtmosphereMultiplier(config, game.Kerbin.position + sunward * 1.2), 4);
                // Without a star among the bodies, the game's sun lights the day side.
                FlightGlobals.Bodies.Remove(game.Sun);
                Assert.Equal(0.2f, DiskOpacity.AtmosphereMultiplier(config, game.Kerbin.position + sunward), 4);
            }
        }

        [Fact]
        public void OrderBreaksTiesByRootAndReattachesOnlyOnChange()
        {
            using (new Game())
            {
                Camera camera = Camera(Vector3.zero);
                Drawer left = Disk(new Vector3(-10, 0, 100)), right = Disk(new Vector3(10, 0, 100));
                CommandBuffer a = new CommandBuffer { name = "a" }, b = new CommandBuffer { name = "b" }, foreign = new CommandBuffer { name = "foreign" };
                // `right` is submitted before `left`, and both sit about 100.5 from the camera.
                // The result "a,b" shows that the tie is settled by root, not by submission order.
                DiskRenderOrder.Submit(camera, right, b);
                DiskRenderOrder.Submit(camera, left, a);
                camera.Render();
                Func<string> order = () => string.Join(",", Array.ConvertAll(camera.GetCommandBuffers(DiskRenderOrder.DrawEvent), c => c.name));
                Assert.Equal("a,b", order());
                // A buffer added by other code stays last. When the order has not changed, the
                // disk buffers are not detached and re-added.
                camera.AddCommandBuffer(DiskRenderOrder.DrawEvent, foreign);
                camera.Render();
                Assert.Equal("a,b,foreign", order());
                // From -50, `left` is about 107.7 away and `right` about 116.6. The farther disk
                // (b) goes first, and both are re-attached after `foreign` because the order
                // changed.
                camera.transform.position = new Vector3(-50, 0, 0);
                camera.Render();
                Assert.Equal("foreign,b,a", order());
                // Remove detaches at once, without waiting for another Render.
                DiskRenderOrder.Remove(camera, b);
                Assert.Equal("foreign,a", order());
                DiskRenderOrder.Remove(camera, a);
                Assert.Equal("foreign", order());
            }
        }

        [Fact]
        public void DotsPastSixteenThousandStartASecondBatch()
        {
            using (new Game())
            {
                Camera camera = Camera(Vector3.zero);
                Drawer far = Disk(new Vector3(0, 0, 1000)), near = Disk(new Vector3(0, 0, 10));
                // The loop runs Capacity + 1 times, one dot more than a batch holds, which forces
                // the second batch.
                for (int i = 0; i <= DistantGalaxyBatch.Capacity; i++)
                    DiskRenderOrder.SubmitDot(camera, far, new CommandBuffer(), new DistantGalaxy.DrawData());
                var detailed = new CommandBuffer { name = "detailed" };
                DiskRenderOrder.Submit(camera, near, detailed, 3);
                camera.Render();
                DiskRenderOrder.CameraStats stats = DiskRenderOrder.Stats(camera);
                Assert.Equal(2, stats.dotBatches);
                Assert.Equal(DistantGalaxyBatch.Capacity + 1, stats.dotDisks);
                Assert.Equal(3, stats.detailDraws);
                CommandBuffer[] buffers = camera.GetCommandBuffers(DiskRenderOrder.DrawEvent);
                // The near detailed disk is attached after both dot batches of the far disk, so it
                // is drawn last. The count 3 passed to Submit shows up as `detailDraws`.
                Assert.Equal(detailed, buffers[2]);
                // Four vertices per dot: the full first batch has Capacity * 4, and the single
                // leftover dot has 4.
                Assert.Equal(DistantGalaxyBatch.Capacity * 4, buffers[0].Draws[0].mesh.vertexCount);
                Assert.Equal(4, buffers[1].Draws[0].mesh.vertexCount);
            }
        }

        static GalaxySettings Small(int seed = 1)
        {
            // Small grid and counts keep the field build fast. The seed alone decides whether two
            // settings share a field.
            return new GalaxySettings { seed = seed, cloudResolution = 64, dustCloudCount = 60, starFormingRegionCount = 30, galaxyRadius = 100, enableBar = false };
        }

        [Fact]
        public void CloudFieldsAreSharedByEqualSettingsUntilTheLastRelease()
        {
            var extents = new Vector3(100, 14, 100);
            GalaxyCloudField first = GalaxyCloudCache.Acquire(Small(), extents, false);
            // Acquired with false, the field is still pending with no texture, but its 30 regions
            // already exist.
            Assert.True(first.pending);
            Assert.Null(first.texture);
            Assert.Equal(30, first.regions.Length);
            // Equal settings return the same instance, and asking with true builds its texture.
            // With this extent the texture is 64 by 9 by 64.
            GalaxyCloudField second = GalaxyCloudCache.Acquire(Small(), extents, true);
            Assert.Same(first, second);
            Assert.False(first.pending);
            Texture3D texture = first.texture;
            Assert.Equal(new[] { 64, 9, 64 }, new[] { texture.width, texture.height, texture.depth });
            GalaxyCloudField other = GalaxyCloudCache.Acquire(Small(2), extents, false);
            Assert.NotSame(first, other);
            GalaxyCloudCache.Release(other);
            // `first` was acquired twice, so one Release is not enough. The texture survives the
            // frame until the second Release, then is gone after the next frame. Release also
            // accepts null.
            GalaxyCloudCache.Release(first);
            PlayerLoop.RunFrame();
            Assert.True(texture != null);
            GalaxyCloudCache.Release(second);
            PlayerLoop.RunFrame();
            Assert.True(texture == null);
            GalaxyCloudCache.Release(null);
        }

        [Fact]
        public void CloudFieldsAreDeterministicAndBlobsStayInTheirBand()
        {
            var extents = new Vector3(100, 14, 100);
            GalaxyCloudField field = GalaxyCloudCache.Acquire(Small(), extents, true);
            Color[] pixels = field.texture.GetPixels();
            Vector4[] regions = field.regions;
            GalaxyCloudCache.Release(field);
            // Rebuilding after the last release gives identical regions and pixels, so generation
            // depends only on the settings and extent.
            GalaxyCloudField again = GalaxyCloudCache.Acquire(Small(), extents, true);
            Assert.Equal(regions, again.regions);
            Assert.Equal(pixels, again.texture.GetPixels());
            Assert.Contains(pixels, p => p.r > 0);
            Assert.Contains(pixels, p => p.g > 0);
            Assert.Contains(pixels, p => p.b > 0);
            GalaxyCloudCache.Release(again);
            // Clumped regions are pulled back inside the galaxy's rim.
            var wide = new GalaxySettings { seed = 777, galaxyRadius = 250 };
            GalaxyCloudField rim = GalaxyCloudCache.Acquire(wide, extents, false);
            // Allowed radius is starFormationOuterRadius times the 250 galaxy radius, plus a small
            // float tolerance.
            foreach (Vector4 region in rim.regions) Assert.True(new Vector2(region.x, region.z).magnitude <= wide.starFormationOuterRadius * 250 + 1e-3f);
            GalaxyCloudCache.Release(rim);

            GalaxySettings ring = Small();
            ring.isRing = true; ring.innerRingRadius = 50;
            RingConfig.Configure(ring);
            // With `RingConfig` applied, the ring uses the analytic bulge and gets no star-forming
            // regions.
            Assert.True(GalaxyCloudCache.IsAnalyticBulge(ring));
            GalaxyCloudField band = GalaxyCloudCache.Acquire(ring, extents, true);
            Assert.Empty(band.regions);
            Color[] density = band.texture.GetPixels();
            for (int z = 0; z < 64; z++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps voxel centres to -1..1 across 64 cells, then scales to radius 100.
                    // Voxel 0 lands at -0.984, so its radius is about 139 along the diagonal.
                    float radial = new Vector2((x + .5f) / 32f - 1f, (z + .5f) / 32f - 1f).magnitude * 100;
                    // The index is x + 64 * (y + 9 * z) with y fixed at 4, the middle of the 9
                    // layers. Any voxel there outside the 50 to 100 band must be empty.
                    Color voxel = density[x + 64 * (4 + 9 * z)];
                    if (radial < 50 || radial > 100) Assert.Equal(0f, voxel.r + voxel.g + voxel.b);
                }
            Assert.Contains(density, p => p.r > 0);
            GalaxyCloudCache.Release(band);
        }

        [Fact]
        public void ShaderBundlesAreSearchedInOrderAndFailuresExplained()
        {
            string root = Path.Combine(Path.GetTempPath(), "shaders-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "GameData", "GalacticDisk", "Plugins");
            List<string> candidates = GalaxyShaderAssets.CandidatePaths("linux", plugins, root);
            string assets = Path.Combine(root, "GameData", "GalacticDisk", "Assets", "galacticdisk-linux.bundle");
            // The bundle next to the plug-in folder is searched before the one in the mod's Assets
            // folder.
            Assert.Equal(new[] { Path.Combine(plugins, "Assets", "galacticdisk-linux.bundle"), assets }, candidates.ToArray());
            string[] names = { "galaxyparticles" };
            // Returns no stream for any name, so loading depends on the files on disk alone.
            Func<string, Stream> none = name => null;
            var missing = Assert.Throws<FileNotFoundException>(() => GalaxyShaderAssets.LoadShaders(names, "linux", plugins, root, none));
            // With neither file present, the message lists every searched path in search order.
            Assert.Contains("Searched:\n" + candidates[0] + "\n" + assets, missing.Message);
            Directory.CreateDirectory(Path.GetDirectoryName(candidates[0]));
            Directory.CreateDirectory(Path.GetDirectoryName(assets));
            File.WriteAllText(candidates[0], "not a bundle");
            File.WriteAllText(assets, "assets/galacticdisk/shaders/galaxyparticles.shader\n");
            // The first file cannot be read, so loading falls through to the second, which lists
            // the wanted shader.
            Assert.Equal("GalacticDisk/galaxyparticles", GalaxyShaderAssets.LoadShaders(names, "linux", plugins, root, none)[0].name);
            File.WriteAllText(assets, "assets/galacticdisk/shaders/galaxyvolume.shader\n");
            // When every candidate fails, the exception gives one reason per path, in search
            // order.
            var bad = Assert.Throws<InvalidOperationException>(() => GalaxyShaderAssets.LoadShaders(names, "linux", plugins, root, none));
            Assert.Contains(candidates[0] + ": Cannot read the shader bundle.", bad.Message);
            Assert.Contains(assets + ": Shader galaxyparticles is missing or unsupported by this graphics device.", bad.Message);
            Directory.Delete(root, true);
        }
    }
}
