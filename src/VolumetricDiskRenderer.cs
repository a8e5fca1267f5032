/*
 * Builds a galaxy disk and draws it per camera through command buffers rather than through the
 * normal renderer path. Initialize derives settings and gets a cloud field from a shared cache. It
 * then builds batched star quad meshes and, if enabled, a cube volume, and registers every
 * renderer disabled. On each Camera.onPreCull, PrepareCamera either hides the disk, submits a
 * distant dot, or fills that camera's buffer with the volume and then the stars. WarmCloudField
 * rebinds the cloud texture once it becomes available, and DisposeResources releases everything
 * this component created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalacticDisk {
public sealed class VolumetricDiskRenderer : MonoBehaviour {
    /// <summary>
    /// volumeMaterial stays null when settings.enableVolume is false, a case IsReady accepts.
    /// </summary>
    private Material volumeMaterial, starMaterial;
    private GalaxyCloudField cloudField;
    private GalaxySettings settings;
    private GalaxyConfig config;
    /// <summary>
    /// Every mesh created here, both the star batches and the cube copy, is listed so
    /// DisposeResources can destroy it.
    /// </summary>
    private readonly List<Mesh> meshes = new List<Mesh>();
    /// <summary>
    /// Draw list walked by PrepareCamera; each entry is kept disabled by Configure, so these meshes
    /// appear only through the command buffers.
    /// </summary>
    private readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
    /// <summary>
    /// One command buffer and property block per camera, created lazily the first time
    /// PrepareCamera finds the disk visible to that camera.
    /// </summary>
    private readonly Dictionary<Camera, CameraDraws> cameraDraws = new Dictionary<Camera, CameraDraws>();
    /// <summary>
    /// Reused scratch list, so destroyed cameras are collected first and removed after the
    /// dictionary enumeration ends.
    /// </summary>
    private readonly List<Camera> staleCameras = new List<Camera>();
    /// <summary>
    /// Starts at the volume half-extents and grows in BuildStars to cover each star's position plus
    /// half its size; used for visibility and distant evaluation.
    /// </summary>
    private Vector3 drawExtents;
    public int StarCount { get; private set; }
    /// <summary>
    /// The cloud field may still be pending without a texture, and the volume material may be
    /// absent only when the volume is disabled.
    /// </summary>
    public bool IsReady => starMaterial != null && cloudField != null
        && (cloudField.texture != null || cloudField.pending)
        && (volumeMaterial != null || (settings != null && !settings.enableVolume));
    /// <summary>
    /// Texture last bound to the materials; WarmCloudField compares against it to rebind only on
    /// change.
    /// </summary>
    private Texture3D boundField;
    private DistantGalaxy distant;
    /// <summary>
    /// Set when ApplyVolumeSettings acquired the shared detail noise, so DisposeResources releases
    /// it once and clears the flag.
    /// </summary>
    private bool ownsDetailNoise;

    private sealed class CameraDraws {
        /// <summary>
        /// The default name is replaced in PrepareCamera with the parent's name.
        /// </summary>
        public readonly CommandBuffer commands = new CommandBuffer { name = "GalacticDisk volume and mesh stars" };
        public readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        internal readonly DistantGalaxy.View distant = new DistantGalaxy.View();
    }

    public void Initialize(GalaxyConfig diskConfig) {
        // Throws NotSupportedException before any state is set if 3D textures or RGBAHalf are
        // unavailable.
        if (!SystemInfo.supports3DTextures || !SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf))
            throw new NotSupportedException("GalacticDisk volumetric rendering requires 3D textures and RGBAHalf support.");
        config = diskConfig;
        settings = VolumeConfig.SettingsFor(config);
        distant = new DistantGalaxy(config);
        Shader volumeShader, starShader;
        GalaxyShaderAssets.Load(out volumeShader, out starShader);
        // Version 2 swaps the volume shader; ApplyVolumeSettings sets extra properties for the
        // same version.
        if (settings.rendererVersion == 2)
            volumeShader = GalaxyShaderAssets.LoadVolumeV2();
        UpdateMatrices();
        Vector3 extents = VolumeExtents();
        drawExtents = extents;
        // The cloud field comes from a shared cache and is handed back with
        // GalaxyCloudCache.Release in DisposeResources.
        cloudField = GalaxyCloudCache.Acquire(settings, extents, false);
        starMaterial = new Material(starShader);
        // The texture may still be null while the field is pending; WarmCloudField binds it later.
        starMaterial.SetTexture("_CloudField", cloudField.texture);
        starMaterial.SetFloat("_Brightness", settings.starBrightness);
        starMaterial.SetFloat("_Exposure", settings.volumeExposure);
        starMaterial.SetVector("_CloudExtents", extents);
        starMaterial.SetFloat("_GalaxyRadius", settings.galaxyRadius);
        starMaterial.SetFloat("_DustOpacity", settings.enableDustClouds ? settings.dustOpacity : 0f);
        starMaterial.SetColor("_DustColor", settings.dustColor);
        starMaterial.SetInt("_DustSamples", settings.starDustSamples);
        // BuildStars also widens drawExtents, so the volume below still uses the unwidened
        // extents.
        BuildStars(GalaxyStarGenerator.Generate(settings, cloudField), extents);

        if (settings.enableVolume) {
            // The primitive supplies the cube mesh and the GameObject; its collider is disabled
            // and destroyed.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "GalacticDisk Volume"; go.layer = 10;
            go.transform.SetParent(transform, false); go.transform.localScale = extents * 2f;
            var cubeCollider = go.GetComponent<Collider>();
            if (cubeCollider != null) { cubeCollider.enabled = false; Release(cubeCollider); }
            // Works on a copy so the bounds change affects only this mesh; the copy is tracked in
            // meshes for destruction.
            var cube = UnityEngine.Object.Instantiate(go.GetComponent<MeshFilter>().sharedMesh);
            cube.name = "GalacticDisk volume bounds";
            // Example: renderScale 3 gives a bounds cube of size 3, while any value below 1 gives
            // size 1.
            cube.bounds = new Bounds(Vector3.zero, Vector3.one * Mathf.Max(1f, config.renderScale));
            meshes.Add(cube); go.GetComponent<MeshFilter>().sharedMesh = cube;
            volumeMaterial = new Material(volumeShader) { renderQueue = 2980 };
            ApplyVolumeSettings(volumeMaterial, extents);
            volumeMaterial.SetFloat("_Exposure", settings.volumeExposure);
            Configure(go.GetComponent<MeshRenderer>(), volumeMaterial);
        }
        UpdateMatrices();
        // Recording the bound texture now lets WarmCloudField skip rebinding unless the cache
        // later supplies a different one.
        boundField = cloudField.texture;
        // Cameras that already exist are prepared immediately instead of waiting for their next
        // pre-cull.
        foreach (Camera camera in Camera.allCameras) PrepareCamera(camera);
    }

    /// <summary>
    /// Returns half-extents. A ring uses radius by 1.5 × thickness. Otherwise each axis takes the
    /// largest of radius, four bulge scales or bar size. Example: radius 10, bulgeScaleX 3, bar 8
    /// by 2 gives barExtent 10 and x = max(10, 12, 10) = 12.
    /// </summary>
    private Vector3 VolumeExtents() {
        if (settings.isRing)
            return new Vector3(settings.galaxyRadius, Mathf.Max(0.01f, settings.diskThickness * 1.5f), settings.galaxyRadius);
        float barExtent = settings.enableBar ? Mathf.Max(settings.barLength, settings.barWidth) * 1.25f : 0f;
        return new Vector3(
            Mathf.Max(settings.galaxyRadius, settings.bulgeScaleX * 4f, barExtent),
            Mathf.Max(0.01f, settings.diskThickness * 1.5f, settings.bulgeScaleY * 4f, settings.enableBar ? settings.barHeight * 1.5f : 0f),
            Mathf.Max(settings.galaxyRadius, settings.bulgeScaleZ * 4f, barExtent));
    }

    /// <summary>
    /// Splits stars into meshes of at most 16000, e.g. 40000 stars give batches of 16000, 16000 and
    /// 8000. 16000 × 4 = 64000 vertices stays within the UInt16 index range.
    /// </summary>
    private void BuildStars(GalaxyStar[] stars, Vector3 extents) {
        StarCount = stars.Length;
        const int maxBatch = 16000;
        for (int batch = 0; batch < stars.Length; batch += maxBatch) {
            int count = Mathf.Min(maxBatch, stars.Length - batch);
            var vertices = new Vector3[count * 4]; var colors = new Color32[count * 4];
            var coords = new Vector2[count * 4]; var sizes = new Vector2[count * 4];
            var triangles = new int[count * 6];
            for (int i = 0; i < count; i++) {
                GalaxyStar star = stars[batch + i];
                // Each star is also registered with the distant view.
                distant.AddStar(star.color, star.size);
                float halfSize = star.size * 0.5f;
                drawExtents.x = Mathf.Max(drawExtents.x, Mathf.Abs(star.position.x) + halfSize);
                drawExtents.y = Mathf.Max(drawExtents.y, Mathf.Abs(star.position.y) + halfSize);
                drawExtents.z = Mathf.Max(drawExtents.z, Mathf.Abs(star.position.z) + halfSize);
                int v = i * 4, t = i * 6;
                // All four vertices sit at the star centre and differ only in uv corners (0,0),
                // (1,0), (1,1), (0,1); the size travels in uv2.x, so the mesh stores no quad
                // extent.
                for (int j = 0; j < 4; j++) {
                    vertices[v + j] = star.position; colors[v + j] = star.color;
                    sizes[v + j] = new Vector2(star.size, 0f);
                }
                coords[v] = Vector2.zero; coords[v + 1] = Vector2.right;
                coords[v + 2] = Vector2.one; coords[v + 3] = Vector2.up;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            // Bounds are the volume extents plus twice maxStarSize on each side, scaled by
            // renderScale but never below 1×.
            var mesh = new Mesh { name = "GalacticDisk stars " + batch, indexFormat = IndexFormat.UInt16,
                vertices = vertices, colors32 = colors, uv = coords, uv2 = sizes, triangles = triangles,
                bounds = new Bounds(Vector3.zero, (extents * 2f + Vector3.one * settings.maxStarSize * 2f)
                    * Mathf.Max(1f, config.renderScale)) };
            meshes.Add(mesh);
            // Passing true drops the CPU-side copy, so the mesh is no longer readable from script.
            mesh.UploadMeshData(true);
            var go = new GameObject("Mesh stars " + batch) { layer = 10 };
            go.transform.SetParent(transform, false); go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Configure(go.AddComponent<MeshRenderer>(), starMaterial);
        }
    }

    /// <summary>
    /// Renderers are disabled so Unity never draws them itself; PrepareCamera reads their mesh and
    /// material for command buffers.
    /// </summary>
    private void Configure(MeshRenderer renderer, Material material) {
        renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off; renderer.enabled = false;
        renderers.Add(renderer);
    }

    private void OnEnable() { Camera.onPreCull += PrepareCamera; }
    /// <summary>
    /// Unsubscribing and releasing buffers here prevents stale buffers from staying attached to
    /// cameras while disabled.
    /// </summary>
    private void OnDisable() { Camera.onPreCull -= PrepareCamera; ReleaseCameraBuffers(); }

    /// <summary>
    /// Runs before each camera culls. It bails out if not ready or if the anchor sync fails. If the
    /// camera does not render or see the disk, it clears and hides any existing buffer. At zero
    /// detail it draws only a dot, and if the cloud field is not warm it hides; otherwise it draws
    /// volume and stars.
    /// </summary>
    private void PrepareCamera(Camera camera) {
        if (!isActiveAndEnabled || !IsReady || camera == null) return;
        if (!DiskSceneCache.SyncAnchor(transform.parent)) return;
        PruneCameraBuffers();
        CameraDraws draws;
        if (!DiskCamera.RendersDisk(camera, transform.parent)
            || !DiskVisibility.IsVisible(camera, transform.parent, drawExtents, config.objectScale)) {
            if (cameraDraws.TryGetValue(camera, out draws)) {
                draws.commands.Clear(); DiskRenderOrder.Hide(camera, draws.commands);
            }
            return;
        }
        if (!cameraDraws.TryGetValue(camera, out draws)) {
            draws = new CameraDraws { commands = { name = "GalacticDisk " + transform.parent.name } };
            cameraDraws.Add(camera, draws);
        }
        distant.Evaluate(camera, transform.parent, drawExtents, draws.distant);
        // At zero detail no meshes are drawn; a dot is submitted if TryGetDraw succeeds, otherwise
        // the buffer is hidden.
        if (draws.distant.detail <= 0f) {
            Vector3 galaxyCameraCore = Quaternion.Inverse(transform.parent.rotation)
                * -DistantGalaxy.CameraOffset(camera, transform.parent, config.objectScale);
            draws.commands.Clear();
            if (distant.TryGetDraw(camera, draws.distant, DiskOpacity.Evaluate(config, camera, galaxyCameraCore),
                    out DistantGalaxy.DrawData distantDraw)) {
                DiskRenderOrder.SubmitDot(camera, this, draws.commands, distantDraw);
            } else {
                DiskRenderOrder.Hide(camera, draws.commands);
            }
            return;
        }
        // Hides the disk for this frame while the cloud texture is not yet available, instead of
        // drawing with no field bound.
        if (draws.distant.detail > 0f && !WarmCloudField()) {
            draws.commands.Clear();
            DiskRenderOrder.Hide(camera, draws.commands);
            return;
        }
        // Read before depth is forced on below, so _UseSceneDepth is 1 only when the camera
        // already had a depth texture at this point.
        bool intersectionDepth = (camera.depthTextureMode & DepthTextureMode.Depth) != 0;
        if (draws.distant.detail > 0f)
            camera.depthTextureMode |= DepthTextureMode.Depth;

        UpdateMatrices();
        Transform parent = transform.parent;
        var inverseRotation = Quaternion.Inverse(parent.rotation);
        Vector3 cameraOffset = DistantGalaxy.CameraOffset(
            camera, parent, config.objectScale);
        // Maps galaxy-local space into view rotation, placing the galaxy at the camera offset with
        // the parent's rotation.
        Matrix4x4 galaxyToView = DiskCamera.Rotation(camera)
            * Matrix4x4.TRS(cameraOffset, parent.rotation, Vector3.one);
        // Camera position in galaxy-local space: the offset is negated and un-rotated by the
        // parent rotation.
        Vector3 galaxyCamera = inverseRotation * -cameraOffset;
        Vector3 galaxyForward = inverseRotation * DiskCamera.Forward(camera);

        MaterialPropertyBlock properties = draws.properties;
        properties.SetMatrix("_GalaxyToView", galaxyToView);
        properties.SetVector("_GalaxyCameraPosition", galaxyCamera);
        properties.SetVector("_GalaxyViewDirection", galaxyForward);
        properties.SetFloat("_GalaxyWorldScale", config.objectScale);
        float opacity = DiskOpacity.Evaluate(config, camera, galaxyCamera);
        // Volume and star opacity fade with detail, e.g. opacity 0.8 at detail 0.5 gives 0.4.
        properties.SetFloat("_OpacityMultiplier", opacity * draws.distant.detail);
        properties.SetFloat("_UseSceneDepth", intersectionDepth ? 1f : 0f);

        draws.commands.Clear();
        // Pass 0 records the volume and pass 1 the stars, so the volume is always recorded before
        // the star meshes.
        for (int pass = 0; pass < 2; pass++) {
            foreach (MeshRenderer renderer in renderers) {
                if (draws.distant.detail <= 0f) break;
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                bool isVolume = renderer.sharedMaterial == volumeMaterial;
                if (isVolume == (pass == 0))
                    draws.commands.DrawMesh(
                        mesh, Matrix4x4.identity, renderer.sharedMaterial, 0, 0, properties);
            }
        }
        // DiskRenderOrder receives the buffer together with the renderer count.
        DiskRenderOrder.Submit(
            camera, this, draws.commands, renderers.Count);
        // The distant draw is appended after Submit and takes opacity without the detail factor.
        distant.Draw(draws.commands, properties, camera, draws.distant, opacity);
    }

    private void PruneCameraBuffers() {
        staleCameras.Clear();
        // Destroyed cameras compare equal to null under Unity's overloaded equality, which is how
        // stale entries are found.
        foreach (KeyValuePair<Camera, CameraDraws> draws in cameraDraws)
            if (draws.Key == null) staleCameras.Add(draws.Key);
        foreach (Camera camera in staleCameras) ReleaseCameraBuffers(camera, cameraDraws[camera]);
    }

    private void ReleaseCameraBuffers(Camera camera, CameraDraws draws) {
        // The buffer is detached through DiskRenderOrder before it is released and forgotten.
        DiskRenderOrder.Remove(camera, draws.commands);
        draws.commands.Release();
        cameraDraws.Remove(camera);
    }

    private void ReleaseCameraBuffers() {
        // Enumerates a copy because each release removes its entry from cameraDraws.
        foreach (var entry in new List<KeyValuePair<Camera, CameraDraws>>(cameraDraws))
            ReleaseCameraBuffers(entry.Key, entry.Value);
        cameraDraws.Clear();
    }

    /// <summary>
    /// Sets local scale to the reciprocal of each world axis length of the parent (column lengths
    /// of its matrix), e.g. parent x scale 4 gives 0.25. Galaxy geometry therefore ignores parent
    /// scale. Double precision and the 1e-30 floor avoid overflow and division by zero.
    /// </summary>
    internal void UpdateMatrices() {
        if (config == null || transform.parent == null) return;
        Matrix4x4 parent = transform.parent.localToWorldMatrix;
        transform.localScale = new Vector3(
            (float)(1.0 / Math.Max(Math.Sqrt(
                (double)parent.m00 * parent.m00 + (double)parent.m10 * parent.m10
                + (double)parent.m20 * parent.m20), 1e-30)),
            (float)(1.0 / Math.Max(Math.Sqrt(
                (double)parent.m01 * parent.m01 + (double)parent.m11 * parent.m11
                + (double)parent.m21 * parent.m21), 1e-30)),
            (float)(1.0 / Math.Max(Math.Sqrt(
                (double)parent.m02 * parent.m02 + (double)parent.m12 * parent.m12
                + (double)parent.m22 * parent.m22), 1e-30)));
    }

    /// <summary>
    /// Returns false while the cache cannot supply a texture; on success it rebinds both materials
    /// only if the texture object changed.
    /// </summary>
    internal bool WarmCloudField() {
        if (!GalaxyCloudCache.EnsureTexture(cloudField)) return false;
        if (boundField != cloudField.texture) {
            starMaterial.SetTexture("_CloudField", cloudField.texture);
            if (volumeMaterial != null) volumeMaterial.SetTexture("_CloudField", cloudField.texture);
            boundField = cloudField.texture;
        }
        return true;
    }

    /// <summary>
    /// Nulls the materials and field after releasing them, which makes IsReady false so
    /// PrepareCamera stops at its first check.
    /// </summary>
    public void DisposeResources() {
        ReleaseCameraBuffers();
        foreach (MeshRenderer r in renderers) if (r != null) r.enabled = false;
        renderers.Clear();
        foreach (Mesh m in meshes) Release(m); meshes.Clear();
        Release(volumeMaterial); Release(starMaterial);
        GalaxyCloudCache.Release(cloudField);
        distant?.Dispose(); distant = null;
        cloudField = null; boundField = null; volumeMaterial = null; starMaterial = null;
        if (ownsDetailNoise) { GalaxyDetailNoise.Release(); ownsDetailNoise = false; }
    }
    private void OnDestroy() { DisposeResources(); }
    /// <summary>
    /// Uses DestroyImmediate outside play mode, where the deferred Destroy is not allowed.
    /// </summary>
    private static void Release(UnityEngine.Object obj) {
        if (obj == null) return;
        if (Application.isPlaying) Destroy(obj); else DestroyImmediate(obj);
    }

    /// <summary>
    /// Copies settings into volume shader properties; disabled dust and bar features are written as
    /// zero rather than skipped.
    /// </summary>
    private void ApplyVolumeSettings(Material material, Vector3 extents) {
        material.SetFloat("_AnalyticBulge", GalaxyCloudCache.IsAnalyticBulge(settings) ? 1f : 0f);
        material.SetFloat("_IsRing", settings.isRing ? 1f : 0f);
        material.SetFloat("_InnerRingRadius", settings.innerRingRadius);
        material.SetVector("_Extents", extents);
        material.SetFloat("_GalaxyRadius", settings.galaxyRadius);
        material.SetFloat("_DiskThickness", settings.diskThickness);
        material.SetFloat("_ArmCount", settings.armCount);
        material.SetFloat("_ArmTightness", settings.armTightness);
        material.SetFloat("_ArmWidth", settings.armWidth);
        material.SetFloat("_InterarmFraction", settings.interarmFraction);
        material.SetFloat("_ArmConcentration", settings.armConcentration);
        material.SetFloat("_LogarithmicArms", settings.logarithmicArms ? 1f : 0f);
        // Pitch is stored in degrees in settings and converted to radians for the shader.
        material.SetFloat("_ArmPitchAngle", settings.armPitchAngle * Mathf.Deg2Rad);
        material.SetFloat("_ArmStartRadius", settings.armStartRadius);
        material.SetFloat("_SecondaryArmStrength", settings.secondaryArmStrength);
        material.SetFloat("_ArmIrregularity", settings.armIrregularity);
        material.SetFloat("_BarFraction", settings.enableBar ? settings.barFraction : 0f);
        // Packs bar length × 0.25, height × 0.35 and width × 0.35 into xyz and the bar angle in
        // radians into w, zero when the bar is off.
        material.SetVector("_BarScale", new Vector4(
            settings.barLength * .25f, settings.barHeight * .35f, settings.barWidth * .35f,
            settings.enableBar ? settings.barAngle * Mathf.Deg2Rad : 0f));
        material.SetFloat("_BulgeFraction", settings.bulgeFraction);
        material.SetVector("_BulgeScale", new Vector4(settings.bulgeScaleX, settings.bulgeScaleY, settings.bulgeScaleZ, 0f));
        material.SetColor("_ColorBulge", settings.colorBulge);
        material.SetColor("_ColorArms", settings.colorArms);
        material.SetColor("_ColorInterarm", settings.colorInterarm);
        material.SetColor("_ColorHighlight", settings.armHighlightColor);
        material.SetFloat("_HighlightChance", settings.armHighlightChance);
        material.SetFloat("_ScaleLength", settings.diskScaleLengthFraction);
        material.SetFloat("_Intensity", settings.volumeIntensity);
        material.SetFloat("_DustOpacity", settings.enableDustClouds ? settings.dustOpacity : 0f);
        material.SetColor("_DustColor", settings.dustColor);
        material.SetFloat("_DustScattering", settings.dustScattering);
        material.SetColor("_NebulaColor", settings.starFormingRegionColor);
        material.SetFloat("_NebulaIntensity", settings.starFormingRegionIntensity);
        material.SetColor("_YoungStarColor", settings.youngStarColor);
        material.SetFloat("_YoungStarIntensity", settings.youngStarGlowIntensity);
        if (cloudField != null) material.SetTexture("_CloudField", cloudField.texture);
        material.SetFloat("_NoiseFrequency", settings.noiseFrequency);
        // Seed is reduced modulo 997 then scaled, e.g. seed 2000 gives 6 and then 1.02; C#
        // remainder keeps the sign of a negative seed.
        material.SetFloat("_Seed", settings.seed % 997 * .17f);
        material.SetInt("_Steps", settings.volumeSteps);
        if (settings.rendererVersion == 2) {
            material.SetFloat("_DiffuseIntensity", settings.diffuseDiskIntensity);
            material.SetFloat("_BulgeIntensity", settings.bulgeIntensity);
            material.SetFloat("_ArmIntensity", settings.armIntensity);
            material.SetFloat("_ArmVariation", settings.armVariation);
            material.SetFloat("_BranchStrength", settings.armBranchStrength);
            material.SetFloat("_StructureSeed", settings.seed % 997);
            material.SetFloat("_FilamentStrength", settings.enableDustClouds ? settings.dustFilamentStrength : 0f);
            material.SetFloat("_DustDetailFrequency", settings.dustDetailFrequency);
            material.SetFloat("_GrainStrength", settings.stellarGrainStrength);
            material.SetFloat("_GrainFrequency", settings.stellarGrainFrequency);
            // Twelve phase entries: A holds sine and cosine of the phase and its double. B holds
            // them at 0.7×, then 0.36 + 0.09·sin(1.7×phase), then +1 for even and −1 for odd
            // components.
            var phaseA = new Vector4[12]; var phaseB = new Vector4[phaseA.Length];
            for (int component = 0; component < phaseA.Length; component++) {
                float phase = GalaxyStructureV2.Phase(settings, component);
                phaseA[component] = new Vector4(Mathf.Sin(phase), Mathf.Cos(phase), Mathf.Sin(phase * 2f), Mathf.Cos(phase * 2f));
                phaseB[component] = new Vector4(Mathf.Sin(phase * .7f), Mathf.Cos(phase * .7f), .36f + .09f * Mathf.Sin(phase * 1.7f), ((component % 2) == 0 ? 1f : -1f));
            }
            material.SetVectorArray("_ArmPhaseA", phaseA); material.SetVectorArray("_ArmPhaseB", phaseB);
            // Detail noise is acquired only when dust filaments are active, and ownership is
            // recorded for release in DisposeResources.
            if (settings.enableDustClouds && settings.dustFilamentStrength > 0f) {
                material.SetTexture("_DetailNoise", GalaxyDetailNoise.Acquire()); ownsDetailNoise = true;
            }
        }
    }
}
}
