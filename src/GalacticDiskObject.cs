/*
 * Keeps a galactic disk renderer attached to a celestial body's scaled-space transform: each frame
 * it moves the anchor object to that body, resets scales, and computes and applies the disk
 * rotation. Every 30 frames Update checks that the render root, the volumetric or stable-particle
 * renderer, or the native particle system still exists and is enabled; if not, it calls
 * GalacticDiskGenerator.RegenerateDisk, and otherwise it may re-upload stars through UpdateDisk.
 * Camera precull hooks reuse the rotation cached for the frame. For native particles, each
 * camera's precull scales the shared material's alpha by a view-dependent opacity, and its
 * postrender restores the saved color.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalacticDisk
{
    /// <summary>
    /// Owns one galactic disk renderer. The script lives on a persistent body-specific anchor
    /// object; the actual particle renderer may be recreated as settings change.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class GalacticDiskObject : MonoBehaviour
    {
        /// <summary>
        /// Uploaded whole by UpdateDisk, which passes its Length as the particle count.
        /// </summary>
        public ParticleSystem.Particle[] particles;
        public ParticleSystem ps;
        public ParticleSystemRenderer psR;
        public Material material;
        public GalaxyConfig config;
        public GameObject renderRoot;
        public VolumetricDiskRenderer volume;
        public StableParticleRenderer stableParticles;
        public Texture2D ownedTexture;
        public CelestialBody orbitBody;

        Transform sceneAnchor;
        bool persistentBinding;

        /// <summary>
        /// True only after BindSceneBody has run and the anchor no longer equals the body's current
        /// scaled-body transform, including when the anchor, the body or its scaled body is null or
        /// destroyed.
        /// </summary>
        internal bool SceneBindingMissing =>
            persistentBinding && (
                sceneAnchor == null ||
                orbitBody == null ||
                orbitBody.scaledBody == null ||
                sceneAnchor != orbitBody.scaledBody.transform);

        internal void BindSceneBody(CelestialBody body)
        {
            persistentBinding = true;
            orbitBody = body;
            // Time.frameCount never equals -1, so the next SyncRotationForRendering recomputes the
            // rotation for the new body.
            rotationFrame = -1;
            sceneAnchor = body != null && body.scaledBody != null
                ? body.scaledBody.transform
                : null;
            if (sceneAnchor != null)
                transform.position = sceneAnchor.position;
            transform.localScale = Vector3.one;
        }

        /// <summary>
        /// persistentBinding stays set, so SceneBindingMissing turns true and SyncScenePosition
        /// keeps the disk hidden until a new BindSceneBody.
        /// </summary>
        internal void ClearSceneBody()
        {
            sceneAnchor = null;
            orbitBody = null;
        }

        /// <summary>
        /// Unbound disks return true untouched; bound ones return false, hide themselves and ask
        /// DiskSceneCache for a rebind while the scene isn't ready or the binding is stale.
        /// </summary>
        internal bool SyncScenePosition()
        {
            if (!persistentBinding)
                return true;

            if (!DiskSceneCache.SceneReady || SceneBindingMissing)
            {
                if (gameObject.activeSelf)
                    gameObject.SetActive(false);
                DiskSceneCache.RequestBinding();
                return false;
            }

            Vector3 currentPosition = sceneAnchor.position;
            Vector3 diskPosition = transform.position;
            // Exact component comparison, unlike Vector3 ==, which treats nearly equal vectors as
            // equal, so even tiny anchor moves are copied.
            if (diskPosition.x != currentPosition.x ||
                diskPosition.y != currentPosition.y ||
                diskPosition.z != currentPosition.z)
            {
                transform.position = currentPosition;
            }

            return true;
        }

        private void OnEnable()
        {
            // Paired with the removals in OnDisable so a disabled disk leaves no camera callbacks
            // behind.
            Camera.onPreCull += PrepareNativeOpacity;
            Camera.onPostRender += RestoreNativeOpacity;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= PrepareNativeOpacity;
            Camera.onPostRender -= RestoreNativeOpacity;
            // A camera that was prepared but never rendered would leave the faded alpha on the
            // material, so the color saved before the first camera changed it is put back.
            if (nativeCameraColors.Count > 0 && material != null)
                material.color = nativeBaseColor;
            nativeCameraColors.Clear();
        }

        private void PrepareNativeOpacity(Camera camera)
        {
            // Opacity is only adjusted for the native particle renderer, in a camera that draws
            // this disk, when no stable particle renderer is active.
            if (!isActiveAndEnabled || config == null ||
                config.renderMode != DiskRenderMode.Particles ||
                material == null || psR == null || !psR.enabled ||
                !DiskCamera.RendersDisk(camera, transform) ||
                (stableParticles != null && stableParticles.enabled))
                return;

            if (!SyncScenePosition())
                return;

            SyncRotationForRendering();

            Color base_color = material.color;
            // Each camera stores the color it saw before fading, so RestoreNativeOpacity undoes
            // exactly its own change; nativeBaseColor keeps the color from before the first
            // pending camera.
            if (nativeCameraColors.Count == 0)
                nativeBaseColor = base_color;
            nativeCameraColors[camera] = base_color;

            // Converts the camera offset into disk-local units: for example, with identity
            // rotation and objectScale 2, a camera 200 units above the disk gives local (0, 100,
            // 0).
            Vector3 localCameraPosition = Quaternion.Inverse(transform.rotation) *
                ((camera.transform.position - transform.position) /
                config.objectScale);
            base_color.a *= DiskOpacity.Evaluate(config, camera, localCameraPosition);
            material.color = base_color;
        }

        private void RestoreNativeOpacity(Camera camera)
        {
            Color base_color;
            // Cameras skipped by PrepareNativeOpacity have no entry, so their material color is
            // left alone.
            if (!nativeCameraColors.TryGetValue(camera, out base_color))
                return;
            if (material != null)
                material.color = base_color;
            nativeCameraColors.Remove(camera);
        }

        /// <summary>Releases the current renderer without releasing the persistent anchor.</summary>
        public void ReleaseRenderer()
        {
            // Pending colors are dropped because the material holding them is about to be
            // destroyed.
            nativeCameraColors.Clear();
            if (renderRoot != null)
                Debug.Log("[GalacticDisk] Releasing disk renderer \"" + renderRoot.name + "\".");
            if (renderRoot != null)
                renderRoot.SetActive(false);
            volume?.DisposeResources();
            stableParticles?.DisposeResources();
            Release(renderRoot);
            Release(material);
            Release(ownedTexture);
            // Nulling the references makes Update's next check see a missing renderer and
            // regenerate it.
            renderRoot = null;
            volume = null;
            stableParticles = null;
            ps = null;
            psR = null;
            material = null;
            ownedTexture = null;
            particles = null;
        }

        /// <summary>Destroys a disk-owned GameObject or asset.</summary>
        public static void Release(UnityEngine.Object obj)
        {
            if (obj == null)
                return;
            Debug.Log("[GalacticDisk] Releasing disk object \"" + obj.name + "\".");
            // Destroy is deferred to the end of the frame in play mode; outside play mode
            // DestroyImmediate is used instead.
            if (Application.isPlaying)
            {
                Destroy(obj);
                return;
            }

            DestroyImmediate(obj);
        }

        private void OnDestroy()
        {
            ReleaseRenderer();
        }

        const int checkIntervalFrames = 30;
        int framesSinceCheck;
        int rotationFrame = -1;
        Quaternion diskRotation;
        GalaxyConfig rotationConfig;
        Color nativeBaseColor;
        readonly Dictionary<Camera, Color> nativeCameraColors = new Dictionary<Camera, Color>();

        public void Update()
        {
            if (config == null)
                return;

            // The checks run on the 30th call after the previous check, then the counter restarts
            // at zero.
            framesSinceCheck++;
            if (framesSinceCheck < checkIntervalFrames)
                return;
            framesSinceCheck = 0;

            // A volumetric disk also counts as missing while its renderer is absent or not ready.
            bool renderer_missing = renderRoot == null || !renderRoot.activeSelf ||
                (config.renderMode == DiskRenderMode.Volumetric &&
                 (volume == null || !volume.IsReady));

            if (renderer_missing)
            {
                // Only this recovery path catches and logs exceptions; the later RegenerateDisk
                // calls let them propagate.
                try { GalacticDiskGenerator.RegenerateDisk(gameObject, config); }
                catch (Exception e)
                { Debug.LogError("[GalacticDisk] Renderer recovery failed: " + e); }
                return;
            }

            if (config.renderMode == DiskRenderMode.Volumetric)
                return;

            // A stable renderer that is not ready, or a disabled native renderer with no stable
            // one, triggers regeneration.
            bool stable_missing = stableParticles != null && !stableParticles.IsReady;
            bool native_missing = stableParticles == null && psR != null && !psR.enabled;

            if (stable_missing || native_missing)
            {
                GalacticDiskGenerator.RegenerateDisk(gameObject, config);
                return;
            }

            if (ps == null || psR == null)
            {
                GalacticDiskGenerator.RegenerateDisk(gameObject, config);
                return;
            }

            var em = ps.emission;
            // Re-uploads when stars are configured but the system is empty, or when emission is on
            // again, since UpdateDisk always turns emission off.
            if ((config.starCount > 0 && ps.particleCount == 0) || em.enabled)
                UpdateDisk();
        }

        public void LateUpdate()
        {
            if (config == null)
                return;

            if (!SyncScenePosition())
                return;

            if (transform.localScale != Vector3.one)
                transform.localScale = Vector3.one;

            if (config.renderMode == DiskRenderMode.Particles &&
                renderRoot != null)
            {
                // For example, objectScale 2 and renderScale 1.5 give the root a uniform scale of
                // 3.
                Vector3 rootScale = Vector3.one *
                    (config.objectScale * config.renderScale);
                if (renderRoot.transform.localScale != rootScale)
                    renderRoot.transform.localScale = rootScale;
            }

            UpdateDiskRotation();
            ApplyDiskRotation();
        }

        /// <summary>
        /// Calculates the expensive rotation from time and configuration. Camera cull calls
        /// use this cached value instead of running trigonometry once per precull/render pass.
        /// </summary>
        private void UpdateDiskRotation()
        {
            float spin = 0f;
            // Spin is the fraction of the period elapsed in degrees: a period of 100 at universal
            // time 250 gives 2.5 % 1 = 0.5, so 180 degrees; a period of zero or below means no
            // spin.
            if (config.rotationPeriod > 0f)
                spin = (float)(Planetarium.GetUniversalTime() / config.rotationPeriod
                                % 1.0 * 360.0);

            if (config.alignRotationToOrbit && orbitBody != null && orbitBody.orbit != null)
            {
                Vector3 orbitNormal = orbitBody.orbit.GetOrbitNormal();
                // Swaps the y and z components before turning Vector3.up onto the orbit normal.
                orbitNormal = new Vector3(orbitNormal.x, orbitNormal.z, orbitNormal.y)
                    .normalized;
                Quaternion orbitAlignment = Quaternion.FromToRotation(Vector3.up, orbitNormal);

                // In both branches the spin turns the disk about its own up axis; with
                // spinAroundDiskAxis, rotationY is applied after alignment about world up rather
                // than folded into the local yaw.
                diskRotation = config.spinAroundDiskAxis
                    ? Quaternion.AngleAxis(config.rotationY, Vector3.up) *
                        orbitAlignment * Quaternion.AngleAxis(spin, Vector3.up)
                    : orbitAlignment * Quaternion.Euler(0f, config.rotationY + spin, 0f);
            }
            else
            {
                // Without spinAroundDiskAxis, the spin is added to rotationY inside the Euler
                // angles instead of being applied as a separate turn about the tilted disk axis.
                diskRotation = config.spinAroundDiskAxis
                    ? Quaternion.Euler(config.rotationX, config.rotationY, config.rotationZ) *
                        Quaternion.AngleAxis(spin, Vector3.up)
                    : Quaternion.Euler(config.rotationX, config.rotationY + spin,
                        config.rotationZ);
            }

            // Recording the config and frame lets SyncRotationForRendering skip recomputation for
            // later cameras in the same frame.
            rotationConfig = config;
            rotationFrame = Time.frameCount;
        }

        internal void SyncRotationForRendering()
        {
            if (config == null)
                return;
            // Recomputes only when no rotation was computed this frame or the config object has
            // been replaced.
            if (rotationFrame != Time.frameCount || rotationConfig != config)
                UpdateDiskRotation();
            ApplyDiskRotation();
        }

        private void ApplyDiskRotation()
        {
            Quaternion rotation = diskRotation;

            // The body's scaled-space rotation is applied on top of the cached disk rotation.
            if (config.inheritBodyRotation &&
                orbitBody != null && orbitBody.scaledBody != null)
                rotation = orbitBody.scaledBody.transform.rotation * rotation;

            // Only assign the transform when the effective rotation changes.
            Quaternion current = transform.rotation;
            // Compares exact components so tiny changes still apply while unchanged frames leave
            // the transform alone.
            if (current.x != rotation.x || current.y != rotation.y ||
                current.z != rotation.z || current.w != rotation.w)
            {
                transform.rotation = rotation;
            }
        }

        /// <summary>Uploads generated star transforms to the native particle system.</summary>
        public void UpdateDisk()
        {
            if (config == null || config.renderMode != DiskRenderMode.Particles || ps == null || psR == null)
                return;

            var em = ps.emission;
            var pm = ps.main;

            psR.sharedMaterial = material;
            // The particle limit follows the configured star count.
            pm.maxParticles = config.starCount;
            pm.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            pm.simulationSpace = ParticleSystemSimulationSpace.Local;
            pm.scalingMode = ParticleSystemScalingMode.Local;
            pm.loop = false;
            pm.playOnAwake = false;
            em.enabled = false;

            // The explicit particle transforms already include orientation and scale. Keeping
            // host/root scaling out of the transform path avoids divide-by-zero warnings in Unity
            // when a quaternion or scale component becomes effectively zero.
            transform.localScale = Vector3.one;
            renderRoot.transform.localScale = Vector3.one *
                (config.objectScale * config.renderScale);

            // Playing and then pausing the system and its children keeps the uploaded particles
            // fixed instead of being simulated.
            ps.Play(true);
            ps.Pause(true);
            ps.SetParticles(particles, particles.Length);

            Debug.Log(string.Format(
                "[GalacticDisk] Updated {0} stars for disk \"{1}\".",
                ps.particleCount,
                ps.gameObject.name
            ));
        }
    }
}
