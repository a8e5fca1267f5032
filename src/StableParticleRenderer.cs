/*
 * Draws a disk's particles as static billboard meshes through per-camera command buffers in place
 * of the native particle renderer, which it keeps disabled. Initialize bakes the meshes and a
 * DistantGalaxy star list once. After that, PrepareCamera runs for each camera before culling and
 * frustum-culls the disk. It then either hands DiskRenderOrder a single dot draw or records the
 * full billboard and distant-galaxy draws. Each camera owns one command buffer, released when that
 * camera is destroyed, when the component is disabled or when resources are disposed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalacticDisk
{
    public sealed class StableParticleRenderer : MonoBehaviour
    {
        GalaxyConfig config;
        ParticleSystemRenderer nativeRenderer;
        Material material;
        readonly List<Mesh> meshes = new List<Mesh>();
        DistantGalaxy distant;
        Vector3 drawExtents;
        readonly Dictionary<Camera, CameraDraws> cameras = new Dictionary<Camera, CameraDraws>();
        readonly List<Camera> stale = new List<Camera>();
        public bool IsReady { get { return material != null; } }
        public int ParticleCount { get; private set; }
        public void Initialize(GalaxyConfig diskConfig, ParticleSystem.Particle[] particles, Texture2D texture, Color tint, ParticleSystemRenderer originalRenderer)
        {
            config = diskConfig; nativeRenderer = originalRenderer; distant = new DistantGalaxy(config);
            material = new Material(GalaxyShaderAssets.LoadParticles());
            material.SetTexture("_MainTex", texture); material.SetColor("_TintColor", tint);
            material.SetVector("_ParticleSizeLimits", new Vector4(originalRenderer.minParticleSize, originalRenderer.maxParticleSize, 0f, 0f));
            ParticleCount = particles.Length;
            // Chunks of 16000 particles give 64000 vertices per mesh, within the 65536-vertex
            // limit of the 16-bit index format set below.
            for (int chunk = 0; chunk < particles.Length; chunk += 16000)
            {
                int count = Mathf.Min(16000, particles.Length - chunk);
                var positions = new Vector3[count * 4]; var colors = new Color32[count * 4]; var uv = new Vector2[count * 4];
                var uv2 = new Vector2[count * 4]; var indices = new int[count * 6];
                for (int i = 0; i < count; i++)
                {
                    ParticleSystem.Particle p = particles[chunk + i]; int vertex = i * 4, index = i * 6;
                    distant.AddStar(p.startColor * tint, p.startSize * config.renderScale);
                    Vector3 center = p.position * config.renderScale;
                    float halfSize = p.startSize * config.renderScale * 0.5f;
                    // drawExtents grows to the largest absolute centre coordinate plus half the
                    // size on each axis, in render-scaled units. It feeds the frustum sphere in
                    // PrepareCamera.
                    drawExtents = Vector3.Max(drawExtents, new Vector3(Mathf.Abs(center.x) + halfSize, Mathf.Abs(center.y) + halfSize, Mathf.Abs(center.z) + halfSize));
                    for (int v = 0; v < 4; v++)
                    {
                        // All four corners sit at the particle centre, with its size in uv2.x.
                        // Only the uv corner tells them apart, so spreading the quad is left to
                        // the particle shader.
                        positions[vertex + v] = p.position * config.renderScale;
                        uv2[vertex + v] = new Vector2(p.startSize * config.renderScale, 0f); colors[vertex + v] = p.startColor;
                    }
                    uv[vertex] = Vector2.zero; uv[vertex + 1] = Vector2.right; uv[vertex + 2] = Vector2.one; uv[vertex + 3] = Vector2.up;
                    indices[index] = vertex; indices[index + 1] = vertex + 1; indices[index + 2] = vertex + 2; indices[index + 3] = vertex; indices[index + 4] = vertex + 2; indices[index + 5] = vertex + 3;
                }
                var mesh = new Mesh { name = "GalacticDisk particle billboards " + chunk, indexFormat = IndexFormat.UInt16 };
                meshes.Add(mesh);
                // UploadMeshData(true) frees the CPU-side copy, so these meshes cannot be read or
                // edited afterwards.
                mesh.vertices = positions; mesh.colors32 = colors; mesh.uv = uv; mesh.uv2 = uv2; mesh.triangles = indices; mesh.UploadMeshData(true);
            }
            nativeRenderer.enabled = false;
            // Cameras that already exist are prepared at once rather than waiting for their next
            // pre-cull.
            foreach (Camera camera in Camera.allCameras) PrepareCamera(camera);
        }
        void OnEnable() { Camera.onPreCull += PrepareCamera; }
        void OnDisable()
        {
            Camera.onPreCull -= PrepareCamera;
            ReleaseCameras();
        }
        void PrepareCamera(Camera camera)
        {
            if (!isActiveAndEnabled || !IsReady || camera == null) return;
            // Nothing is drawn for this camera while the parent anchor fails to sync.
            if (!DiskSceneCache.SyncAnchor(transform.parent)) return;
            // The native renderer is disabled again on every pass, so its particle draw stays off
            // even if it is re-enabled elsewhere.
            if (nativeRenderer != null) nativeRenderer.enabled = false;
            stale.Clear();
            // Destroyed cameras compare equal to null. Their buffers are withdrawn from
            // DiskRenderOrder and released.
            foreach (var pair in cameras) if (pair.Key == null) stale.Add(pair.Key);
            foreach (Camera destroyed in stale)
            {
                DiskRenderOrder.Remove(destroyed, cameras[destroyed].commands);
                cameras[destroyed].commands.Release();
                cameras.Remove(destroyed);
            }
            // A culled camera keeps its buffer, cleared and hidden, so the buffer can be reused
            // when the disk comes back into view.
            if (!DiskCamera.RendersDisk(camera, transform.parent) || !DiskVisibility.IsVisible(camera, transform.parent, drawExtents, config.objectScale))
            {
                if (cameras.TryGetValue(camera, out var hidden))
                {
                    hidden.commands.Clear(); DiskRenderOrder.Hide(camera, hidden.commands);
                }
                return;
            }
            CameraDraws draws;
            if (!cameras.TryGetValue(camera, out draws))
            {
                draws = new CameraDraws();
                draws.commands.name = "GalacticDisk " + transform.parent.name; cameras.Add(camera, draws);
            }
            Transform root = transform.parent;
            distant.Evaluate(camera, root, drawExtents, draws.distant);
            Vector3 cameraOffset = DistantGalaxy.CameraOffset(camera, root, config.objectScale);
            // cameraOffset places the disk origin relative to the camera. Negating it and undoing
            // the root rotation gives the camera's position in the disk's own axes, which
            // InsideWeight reads.
            float opacity = DiskOpacity.Evaluate(config, camera, Quaternion.Inverse(root.rotation) * -cameraOffset);
            draws.commands.Clear();
            // With no detail left, the disk is drawn only as a dot that DiskRenderOrder batches.
            // If no dot draw results, the entry is hidden.
            if (draws.distant.detail <= 0f)
            {
                if (distant.TryGetDraw(camera, draws.distant, opacity, out DistantGalaxy.DrawData distantDraw))
                    DiskRenderOrder.SubmitDot(camera, this, draws.commands, distantDraw);
                else DiskRenderOrder.Hide(camera, draws.commands);
                return;
            }
            // Meshes are drawn with an identity matrix. Placement comes from _GalaxyToView, built
            // from the camera rotation plus the disk's offset and rotation.
            Matrix4x4 galaxyToView = DiskCamera.Rotation(camera) * Matrix4x4.TRS(cameraOffset, root.rotation, Vector3.one);
            draws.properties.SetMatrix("_GalaxyToView", galaxyToView); draws.properties.SetFloat("_GalaxyWorldScale", config.objectScale);
            // Scaling opacity by detail fades the billboards out as detail falls toward zero.
            draws.properties.SetFloat("_OpacityMultiplier", opacity * draws.distant.detail);
            draws.commands.Clear();
            if (draws.distant.detail > 0f) foreach (Mesh mesh in meshes) draws.commands.DrawMesh(mesh, Matrix4x4.identity, material, 0, 0, draws.properties);
            distant.Draw(draws.commands, draws.properties, camera, draws.distant, opacity);
            DiskRenderOrder.Submit(camera, this, draws.commands, meshes.Count);
        }
        void ReleaseCameras()
        {
            foreach (var pair in cameras)
            {
                DiskRenderOrder.Remove(pair.Key, pair.Value.commands);
                pair.Value.commands.Release();
            }
            cameras.Clear();
        }
        public void DisposeResources()
        {
            ReleaseCameras();
            foreach (Mesh mesh in meshes) Release(mesh); meshes.Clear(); Release(material); material = null; distant?.Dispose(); distant = null;
        }
        void OnDestroy() { DisposeResources(); }
        static void Release(Object value)
        {
            if (value == null) return;
            // Destroy is deferred and meant for play mode. Outside play mode, DestroyImmediate
            // removes the object at once.
            if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
        }
        sealed class CameraDraws
        {
            public readonly CommandBuffer commands = new CommandBuffer { name = "GalacticDisk stable particles" };
            public readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
            internal readonly DistantGalaxy.View distant = new DistantGalaxy.View();
        }
    }
}
