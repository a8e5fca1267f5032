/*
 * Draws galaxies that are too far away to resolve as small screen-space dots. Each DistantGalaxy
 * accumulates a size-weighted average star colour from AddStar. Evaluate then projects the
 * galaxy's bounding sphere to decide how many pixels it covers, and derives a detail blend, a fade
 * and a clip-space position into a View. TryGetDraw turns a View into a dot, which Draw issues
 * alone or DistantGalaxyBatch gathers into one dynamic mesh. The quad mesh and material are static
 * and shared, reference-counted through users, and freed by the last Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalacticDisk
{
    /// <summary>
    /// Owns a share of the static quad and material only when its config enables distant dots.
    /// Otherwise acquired stays false and every instance method returns early.
    /// </summary>
    internal sealed class DistantGalaxy : IDisposable
    {
        private static Mesh quad;
        private static Material material;
        private static int users;
        private readonly GalaxyConfig config;
        private bool acquired;
        /// <summary>
        /// Running sums for the average colour. Each star adds its size squared as a weight, and
        /// the colour channels are weighted by alpha as well.
        /// </summary>
        private double red, green, blue, alpha, area;

        internal static Material SharedMaterial { get { return material; } }
        internal static int Users { get { return users; } }

        /// <summary>
        /// The config fields handled here by reflection, both for validation and for export.
        /// </summary>
        internal static readonly string[] Fields = new[] {
            "enableDistantDots", "distantDotStartPixels", "distantDotEndPixels",
            "distantDotSize", "distantDotBrightness", "distantFadeDistance" };

        internal DistantGalaxy(GalaxyConfig config)
        {
            this.config = config;
            if (!config.enableDistantDots) return;
            if (material == null)
            {
                // The first enabled instance builds the shared resources. The quad spans -1 to 1
                // with two triangles. UploadMeshData(true) frees the CPU copy, so the quad cannot
                // be edited later.
                material = new Material(GalaxyShaderAssets.LoadDistant())
                    { name = "GalacticDisk shared distant dots" };
                Mesh mesh = new Mesh { name = "GalacticDisk shared distant quad" };
                mesh.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0),
                    new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
                mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                quad = mesh; quad.UploadMeshData(true);
            }
            ++users; acquired = true;
        }

        /// <summary>
        /// Checks every listed field except the toggle as a finite, nonnegative float. It then
        /// requires end pixels above 0, start pixels above end pixels, and a dot size of 2 to 16
        /// pixels.
        /// </summary>
        internal static void Validate(GalaxyConfig c)
        {
            foreach (string name in Fields)
            {
                if (name == "enableDistantDots") continue;
                float value = (float)typeof(GalaxyConfig).GetField(name).GetValue(c);
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0)
                    throw new ArgumentException(name + " must be finite and nonnegative.");
            }
            if (c.distantDotEndPixels <= 0 || c.distantDotStartPixels <= c.distantDotEndPixels)
                throw new ArgumentException("distantDotStartPixels must exceed distantDotEndPixels, which must be positive.");
            if (c.distantDotSize < 2 || c.distantDotSize > 16)
                throw new ArgumentException("distantDotSize must be between 2 and 16 pixels.");
        }

        /// <summary>
        /// Writes one four-space-indented "name = value" line per field, each ending in a newline.
        /// </summary>
        internal static string Export(GalaxyConfig c)
        {
            StringBuilder s = new StringBuilder();
            foreach (string name in Fields)
                s.Append("    ").Append(name).Append(" = ").Append(VolumeConfig.Format(
                    typeof(GalaxyConfig).GetField(name).GetValue(c))).Append('\n');
            return s.ToString();
        }

        internal static Vector3 CameraOffset(
            Camera camera, Transform root, float scale)
        {
            // The subtraction is done in double before dividing by scale, to limit precision loss
            // when both positions are large.
            Vector3 r = root.position, c = camera.transform.position;
            return new Vector3((float)(((double)r.x - c.x) / scale),
                (float)(((double)r.y - c.y) / scale), (float)(((double)r.z - c.z) / scale));
        }

        internal void AddStar(Color color, float size)
        {
            if (!acquired) return;
            // Weighting by area means a star of size 2 counts four times as much as one of size 1.
            double weight = (double)size * size; area += weight;
            alpha += weight * color.a;
            red += weight * color.r * color.a;
            green += weight * color.g * color.a;
            blue += weight * color.b * color.a;
        }

        private Color Appearance()
        {
            // With no stars added, the colour is clear, and TryGetDraw then rejects the dot.
            Color c = area > 0 ? new Color(
                (float)(red / area), (float)(green / area), (float)(blue / area),
                (float)(alpha / area)) : Color.clear;
            // In volumetric mode the dot colour also approximates the gas volume. Star light is
            // cut to a quarter and a mix of bulge, arm and interarm colours is added. The mix is
            // weighted by bulge fraction, and by arm fraction, which is zero when there are no
            // arms. It is scaled by an opacity of 1 - exp(-0.1 × volumeIntensity), about 0.63 at
            // intensity 10.
            if (config.renderMode == DiskRenderMode.Volumetric)
            {
                c *= config.volume.starBrightness;
                if (config.volume.enableVolume)
                {
                    float bulgeFraction = Mathf.Clamp01(config.bulgeFraction);
                    float armFraction = config.armCount > 0 ?
                        1f - Mathf.Clamp01(config.interarmFraction) : 0f;
                    Color component = Premultiply(config.colorBulge) * bulgeFraction +
                        (Premultiply(config.colorArms) * armFraction +
                         Premultiply(config.colorInterarm) * (1f - armFraction))
                        * (1f - bulgeFraction);
                    // Non-ring galaxies on renderer version 2 scale each component of the mix by
                    // its own intensity.
                    if (!config.isRing && config.volume.rendererVersion == 2)
                        component = Premultiply(config.colorBulge) * bulgeFraction *
                            config.volume.bulgeIntensity + (
                            Premultiply(config.colorArms) * armFraction *
                                config.volume.armIntensity + Premultiply(config.colorInterarm) *
                                (1f - armFraction) * config.volume.diffuseDiskIntensity) *
                            (1f - bulgeFraction);
                    float opacity = 1f - Mathf.Exp(-config.volume.volumeIntensity * 0.1f);
                    c = c * 0.25f + component * opacity;
                    // Star-forming regions and dust add small tints scaled by 0.03.
                    if (config.volume.enableStarFormation && config.volume.starFormingRegionCount > 0)
                        c += (Premultiply(config.volume.starFormingRegionColor) *
                            config.volume.starFormingRegionIntensity +
                            Premultiply(config.volume.youngStarColor) *
                            config.volume.youngStarGlowIntensity) * 0.03f;
                    if (config.volume.enableDustClouds && config.volume.dustCloudCount > 0)
                        c += Premultiply(config.volume.dustColor) *
                            config.volume.dustScattering * 0.03f;
                }
                c *= config.volume.volumeExposure;
            }
            return c;
        }

        private static Color Premultiply(Color c) { return new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a); }

        internal sealed class View
        {
            internal float diameter;
            /// <summary>
            /// A negative pixel count means no dot this frame: the camera is inside or too near the
            /// galaxy's sphere, or no measurement has been taken yet.
            /// </summary>
            internal double pixels = -1;
            internal float detail = 1, fade = 1;
            internal Vector3 position;
        }

        /// <summary>
        /// Works in double, in units divided by objectScale, and uses the extents' length as the
        /// bounding-sphere radius.
        /// </summary>
        internal void Evaluate(Camera camera, Transform root, Vector3 extents, View view)
        {
            view.detail = 1; view.fade = 1;
            if (!acquired) return;
            Vector3 rootPosition = root.position;
            Vector3 cameraPosition = camera.transform.position;
            double x = ((double)rootPosition.x - cameraPosition.x) / config.objectScale;
            double y = ((double)rootPosition.y - cameraPosition.y) / config.objectScale;
            double z = ((double)rootPosition.z - cameraPosition.z) / config.objectScale;
            double center = Math.Sqrt(x * x + y * y + z * z);
            double sphereRadius = Math.Sqrt(
                (double)extents.x * extents.x + (double)extents.y * extents.y +
                (double)extents.z * extents.z);
            if (center <= sphereRadius || sphereRadius <= 0) { view.pixels = -1; return; }
            Vector3 right, up, forward;
            DiskCamera.Axes(camera, out right, out up, out forward);
            double viewX = x * right.x + y * right.y + z * right.z;
            double viewY = x * up.x + y * up.y + z * up.z;
            double viewZ = x * forward.x + y * forward.y + z * forward.z;
            // Also rejects a camera closer along its forward axis than one radius, for example
            // when the galaxy is behind the camera.
            if (-viewZ <= sphereRadius) { view.pixels = -1; return; }
            Matrix4x4 projection = camera.projectionMatrix;
            double clipW = projection.m30 * viewX + projection.m31 * viewY +
                projection.m32 * viewZ + (double)projection.m33 / config.objectScale;
            double clipX = projection.m00 * viewX + projection.m01 * viewY +
                projection.m02 * viewZ + (double)projection.m03 / config.objectScale;
            double clipY = projection.m10 * viewX + projection.m11 * viewY +
                projection.m12 * viewZ + (double)projection.m13 / config.objectScale;
            // A near clip plane makes radial pixel size unbounded. Cover the
            // full galaxy sphere whenever its nearest point intersects that plane.
            double perspectiveNear = Math.Abs(clipW) - sphereRadius * Math.Sqrt(
                (double)projection.m30 * projection.m30 +
                (double)projection.m31 * projection.m31 +
                (double)projection.m32 * projection.m32);
            if (perspectiveNear <= 0) { view.pixels = -1; return; }
            // The projected radius in pixels, using the larger of the horizontal and vertical
            // scales.
            double pixels = sphereRadius * Math.Max(
                Math.Abs(projection.m00) * camera.pixelWidth,
                Math.Abs(projection.m11) * camera.pixelHeight) / perspectiveNear;
            // Small changes of 0.02 pixels or less are ignored, which keeps the detail value
            // steady against jitter.
            if (view.pixels < 0 || Math.Abs(pixels - view.pixels) > 0.02) view.pixels = pixels;
            // Smoothstep between the end and start thresholds. With end 8, start 40 and 24 pixels,
            // raw = 16/32 = 0.5 and detail = 0.5. Detail is 0 at or below end and 1 at or above
            // start.
            float raw = Mathf.Clamp01((float)((view.pixels - config.distantDotEndPixels) /
                (config.distantDotStartPixels - config.distantDotEndPixels)));
            view.detail = raw * raw * (3 - 2 * raw);
            // The dot never shrinks below distantDotSize or grows past the start threshold.
            view.diameter = (float)Math.Max(config.distantDotSize,
                Math.Min(view.pixels, config.distantDotStartPixels));
            // Dims dots smaller than their drawn size by area. For example, 2 pixels with size 4
            // gives 4/16 = 0.25.
            view.fade = (float)Math.Min(1, pixels * pixels /
                (config.distantDotSize * config.distantDotSize));
            if (config.distantFadeDistance > 0)
            {
                // An extra falloff of 1/(1+r²), where r is the distance in sphere radii divided by
                // distantFadeDistance. At r = 1 the fade halves.
                double distanceRatio = center /
                    (sphereRadius * config.distantFadeDistance);
                view.fade *= (float)(1 / (1 + distanceRatio * distanceRatio));
            }
            // x and y are normalised device coordinates. z is the view depth in world units,
            // capped just inside the far plane so the dot is not clipped.
            view.position = new Vector3(
                (float)(clipX / clipW), (float)(clipY / clipW),
                (float)Math.Min(-viewZ * config.objectScale, camera.farClipPlane * 0.99999));
        }

        internal void Draw(
            CommandBuffer commands, MaterialPropertyBlock properties, Camera camera,
            View view, float opacity)
        {
            DrawData data;
            if (!TryGetDraw(camera, view, opacity, out data)) return;
            properties.SetVector("_DotPosition", new Vector4(
                data.position.x, data.position.y, data.position.z,
                camera.projectionMatrix.m11));
            properties.SetVector("_DotSize", data.size);
            properties.SetColor("_DotColor", data.light);
            // Opacity is already folded into the colour by TryGetDraw.
            properties.SetFloat("_DotOpacity", 1);
            commands.DrawMesh(quad, Matrix4x4.identity, material, 0, 0, properties);
        }

        internal struct DrawData
        {
            internal Vector3 position;
            internal Vector2 size;
            internal Color light;
        }

        internal bool TryGetDraw(Camera camera, View view, float opacity, out DrawData data)
        {
            data = new DrawData();
            // No dot is drawn for a fully resolved galaxy (detail 1), a zero fade, or zero
            // opacity.
            if (!acquired || view.detail >= 1 || view.fade <= 0 || opacity <= 0) return false;
            // The dot brightens as detail falls, so it takes over as the full disk fades out.
            Color light = Appearance() * (config.distantDotBrightness * opacity * (1 - view.detail) * view.fade);
            if (light.maxColorComponent <= 0) return false;
            data.position = view.position;
            // NDC spans 2 units across the screen, so a half-size of diameter/width gives a dot
            // diameter pixels wide. Max(1, …) avoids dividing by zero on an empty viewport.
            data.size = new Vector2(
                view.diameter / Math.Max(1, camera.pixelWidth),
                view.diameter / Math.Max(1, camera.pixelHeight));
            data.light = light;
            return true;
        }

        public void Dispose()
        {
            if (!acquired) return; acquired = false;
            // Only the last user releases the shared quad and material. Nulling them lets the next
            // enabled constructor build them again.
            if (--users != 0) return;
            GalacticDiskObject.Release(quad);
            GalacticDiskObject.Release(material);
            quad = null; material = null;
        }
    }

    // One draw call covers all disks that are visibly distant. Clouds remain separate.
    internal sealed class DistantGalaxyBatch
    {
        /// <summary>
        /// At 16000 dots with 4 vertices each, the batch uses 64000 vertices, which fits the 16-bit
        /// index format.
        /// </summary>
        internal const int Capacity = 16000;
        internal readonly CommandBuffer commands = new CommandBuffer
            { name = "GalacticDisk distant dot batch" };
        private readonly Mesh mesh = new Mesh
            { name = "GalacticDisk dynamic distant dots",
              indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<int> indices = new List<int>();

        internal DistantGalaxyBatch() { mesh.MarkDynamic(); }
        /// <summary>
        /// Each dot adds exactly four vertices.
        /// </summary>
        internal int Count { get { return positions.Count / 4; } }

        internal void Clear()
        {
            positions.Clear(); colors.Clear(); uv.Clear(); indices.Clear(); commands.Clear();
        }

        internal void Add(DistantGalaxy.DrawData dot)
        {
            int first = positions.Count;
            for (int i = 0; i < 4; ++i)
            {
                // Corner order is (-1,-1), (1,-1), (1,1), (-1,1), matching the shared quad, so the
                // same two-triangle index pattern applies.
                float x = i == 0 || i == 3 ? -1 : 1, y = i < 2 ? -1 : 1;
                positions.Add(new Vector3(dot.position.x + x * dot.size.x,
                    dot.position.y + y * dot.size.y, dot.position.z));
                uv.Add(new Vector2(x, y));
                colors.Add(dot.light);
            }
            indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
            indices.Add(first); indices.Add(first + 2); indices.Add(first + 3);
        }

        internal void Finish(Camera camera)
        {
            // The mesh is reused every frame. Clear(false) keeps its vertex layout, and
            // MarkDynamic suits these frequent rewrites.
            mesh.Clear(false);
            mesh.SetVertices(positions); mesh.SetColors(colors); mesh.SetUVs(0, uv);
            mesh.SetTriangles(indices, 0, false);
            // The vertices are in clip space with an identity matrix, so the bounds are fixed to
            // cover the ±1 range rather than computed from world positions.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4);
            properties.SetFloat("_DotProjectionY", camera.projectionMatrix.m11);
            // Uses shader pass 1, the batched variant, while single dots in Draw use pass 0. Both
            // rely on the shared material, which exists only while at least one DistantGalaxy
            // holds it.
            commands.DrawMesh(mesh, Matrix4x4.identity, DistantGalaxy.SharedMaterial,
                0, 1, properties);
        }

        internal void Dispose() { commands.Release(); GalacticDiskObject.Release(mesh); }
    }
}
