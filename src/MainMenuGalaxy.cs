/*
 * In the main menu scene, picks one definition at random from those that opt in, builds a disk
 * GameObject on layer 10 from a presentation copy of its config, and hides the stock skybox for as
 * long as that disk is shown. Hiding works in three ways: named skybox objects are deactivated,
 * GalaxyCube renderers are disabled, and cameras that clear to the skybox are switched to solid
 * black. The first-seen state of each of these is recorded in a dictionary so that RestoreSkybox
 * can put it back. TargetCamera chooses the camera that should draw the disk and turns on layer
 * bit 1024 in it, remembering whether that bit was already set. Start builds the disk, LateUpdate
 * keeps the skybox hidden or restores it, and OnDestroy releases everything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GalacticDisk
{
    // A random eligible definition that opts in is used for this main-menu
    // presentation.
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class MainMenuGalaxy : MonoBehaviour
    {
        /// <summary>
        /// A single generator shared by all instances, used to draw a definition index.
        /// </summary>
        static readonly System.Random selectionRandom = new System.Random();
        /// <summary>
        /// Game types looked up by name through reflection; each is null when missing, and every
        /// use checks for that.
        /// </summary>
        static readonly Type environmentType = typeof(HighLogic).Assembly.GetType("MainMenuEnvLogic");
        static readonly Type galaxyCubeType = typeof(HighLogic).Assembly.GetType("GalaxyCubeControl");
        static readonly Type galaxyCameraType = typeof(HighLogic).Assembly.GetType("GalaxyCameraControl");
        /// <summary>
        /// The environment's landscape camera field, public or not; it stays null when the
        /// environment type was not found.
        /// </summary>
        static readonly FieldInfo environmentCamera = environmentType == null ? null :
            environmentType.GetField("landscapeCamera", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        Camera sceneCamera;
        /// <summary>
        /// True only while sceneCamera holds the landscape camera, so that a fallback camera is not
        /// preferred over it later.
        /// </summary>
        bool environmentCameraResolved;
        bool skyboxSubscribed;
        /// <summary>
        /// Set in Start and cleared in OnDestroy; DiskCamera.RendersDisk reads it to recognise this
        /// menu disk.
        /// </summary>
        internal static MainMenuGalaxy Active { get; private set; }
        internal GameObject DiskRoot { get; private set; }
        internal GalaxyConfig SelectedConfig { get; private set; }
        /// <summary>
        /// Preference order is: the cached landscape camera, a freshly read landscape camera, any
        /// still-active cached camera, Camera.main, and finally the first perspective Game camera.
        /// Whichever camera is returned passes through EnableGalaxyLayer, so reading this property
        /// changes that camera's culling mask.
        /// </summary>
        internal Camera TargetCamera {
            get {
                if (environmentCameraResolved && sceneCamera != null && sceneCamera.isActiveAndEnabled)
                    return EnableGalaxyLayer(sceneCamera);
                if (environmentCamera != null) {
                    UnityEngine.Object environment = UnityEngine.Object.FindObjectOfType(environmentType);
                    Camera stockCamera = environment == null ? null : environmentCamera.GetValue(environment) as Camera;
                    if (stockCamera != null && stockCamera.isActiveAndEnabled) {
                        sceneCamera = stockCamera;
                        environmentCameraResolved = true;
                        return EnableGalaxyLayer(sceneCamera);
                    }
                }
                // Cleared here so that a fallback camera cached below is not mistaken for the
                // landscape camera on the next read.
                environmentCameraResolved = false;
                if (sceneCamera != null && sceneCamera.isActiveAndEnabled)
                    return EnableGalaxyLayer(sceneCamera);
                sceneCamera = Camera.main;
                if (sceneCamera != null && sceneCamera.isActiveAndEnabled)
                    return EnableGalaxyLayer(sceneCamera);
                // This last resort does not require the camera to be active, and it yields null
                // when no perspective Game camera exists.
                sceneCamera = null;
                foreach (Camera candidate in Camera.allCameras) {
                    if (candidate.cameraType == CameraType.Game && !candidate.orthographic) {
                        sceneCamera = candidate;
                        break;
                    }
                }
                return sceneCamera == null ? null : EnableGalaxyLayer(sceneCamera);
            }
        }
        /// <summary>
        /// Maps each camera to whether bit 1024 (layer 10) was already set before this class
        /// touched it; ReleaseVisual removes the bit only where it was false.
        /// </summary>
        readonly Dictionary<Camera, bool> cameraLayers = new Dictionary<Camera, bool>();

        Camera EnableGalaxyLayer(Camera camera) {
            // Only the first sighting is recorded, because later calls would see the bit already
            // set. For example, a mask of 0x1 is recorded as false, becomes 0x401, and goes back
            // to 0x1 on release.
            if (!cameraLayers.ContainsKey(camera))
                cameraLayers.Add(camera, (camera.cullingMask & 1024) != 0);
            if ((camera.cullingMask & 1024) == 0)
                camera.cullingMask |= 1024;
            return camera;
        }

        /// <summary>
        /// Returns the GalacticDiskDefinition nodes whose randomMainMenuDisk parses as true; a
        /// missing or unparsable value leaves a node out. The list is empty while GameDatabase is
        /// not loaded.
        /// </summary>
        internal static List<ConfigNode> EligibleDefinitions()
        {
            List<ConfigNode> eligible = new List<ConfigNode>();
            if (GameDatabase.Instance == null)
                return eligible;
            foreach (ConfigNode definition in GameDatabase.Instance.GetConfigNodes("GalacticDiskDefinition"))
            {
                bool include;
                if (bool.TryParse(definition.GetValue("randomMainMenuDisk"), out include) && include)
                    eligible.Add(definition);
            }
            return eligible;
        }

        /// <summary>
        /// Throws ArgumentException for rings and for a NaN, infinite or non-positive
        /// mainMenuScale. All changes go to the object returned by Copy: menu scale, a fixed
        /// rotation taken from mainMenuRotation, no spin or orbit/body alignment, opacity
        /// multipliers of 1, and no distant dots.
        /// </summary>
        internal static GalaxyConfig PresentationConfig(GalaxyConfig source)
        {
            if (source.isRing)
                throw new ArgumentException("Rings cannot be main-menu galaxies.");
            if (float.IsNaN(source.mainMenuScale) || float.IsInfinity(source.mainMenuScale) || source.mainMenuScale <= 0f)
                throw new ArgumentException("mainMenuScale must be finite and positive.");
            GalaxyConfig menu = source.Copy();
            menu.objectScale = source.mainMenuScale;
            menu.renderScale = 1f;
            menu.rotationX = source.mainMenuRotation.x;
            menu.rotationY = source.mainMenuRotation.y;
            menu.rotationZ = source.mainMenuRotation.z;
            menu.rotationPeriod = 0f;
            menu.alignRotationToOrbit = false;
            menu.inheritBodyRotation = false;
            menu.insideOpacityMultiplier = menu.atmosphereOpacityMultiplier = menu.atmosphereNightOpacityMultiplier = 1f;
            menu.enableDistantDots = false;
            return menu;
        }

        public void Start()
        {
            if (HighLogic.LoadedScene != GameScenes.MAINMENU)
                return;
            // A second instance removes itself, so the first one stays Active.
            if (Active != null && Active != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Active = this;
            ReleaseVisual();
            List<ConfigNode> eligible = EligibleDefinitions();
            // Draws definitions at random without replacement until one builds. A failed
            // definition has already been removed and is not tried again; if every definition
            // fails, no disk appears and the skybox is left as it was.
            while (eligible.Count > 0)
            {
                int index = selectionRandom.Next(eligible.Count);
                ConfigNode definition = eligible[index];
                eligible.RemoveAt(index);
                try
                {
                    GalaxyConfig source = GalaxyConfig.FromConfigNode(definition);
                    GalaxyConfig presentation = PresentationConfig(source);
                    // Layer 10 corresponds to the bit 1024 that TargetCamera enables and that
                    // RendersDisk tests.
                    GameObject root = new GameObject("GalacticDisk main-menu galaxy") { layer = 10 };
                    root.transform.position = source.mainMenuPosition;
                    // Assigned before generation so that the catch block's ReleaseVisual can
                    // dispose of a partly built root.
                    DiskRoot = root;
                    GalacticDiskGenerator.RegenerateDisk(root, presentation);
                    // Expects RegenerateDisk to have attached a GalacticDiskObject; otherwise the
                    // exception falls into the catch below and the next definition is tried.
                    root.GetComponent<GalacticDiskObject>().LateUpdate();
                    SelectedConfig = source;
                    // The pre-cull hook re-applies hiding for each camera just before it renders,
                    // which covers cameras or skybox objects that changed after UpdateSkybox ran.
                    Camera.onPreCull += PrepareSkyboxCamera;
                    skyboxSubscribed = true;
                    UpdateSkybox();
                    Debug.Log("[GalacticDisk] Selected main-menu galaxy '" + source.planet + "'; menu scale=" + VolumeConfig.Format(source.mainMenuScale) + ".");
                    return;
                }
                catch (Exception error)
                {
                    // Undoes the subscription, the skybox changes and the partial root before the
                    // next attempt.
                    ReleaseVisual();
                    Debug.LogWarning("[GalacticDisk] Could not create a main-menu galaxy: " + error.Message);
                }
            }
        }

        bool HidesSkybox { get { return HighLogic.LoadedScene == GameScenes.MAINMENU && DiskRoot != null && SelectedConfig != null; } }

        /// <summary>
        /// Re-applies hiding every frame while a disk is shown. Once hiding stops, the restore runs
        /// a single time, because RestoreSkybox clears skyboxSubscribed.
        /// </summary>
        void LateUpdate()
        {
            if (HidesSkybox)
                UpdateSkybox();
            else if (skyboxSubscribed)
                RestoreSkybox();
        }

        void UpdateSkybox()
        {
            // Both names are covered because an instantiated copy carries the "(Clone)" suffix.
            HideNamedSkybox("GalaxyCube");
            HideNamedSkybox("GalaxyCube(Clone)");
            if (galaxyCubeType != null)
                foreach (UnityEngine.Object control in UnityEngine.Object.FindObjectsOfType(galaxyCubeType)) {
                    // Includes inactive children; only the first-seen enabled state is stored, so
                    // a restore returns renderers to their original state.
                    foreach (Renderer renderer in ((Component)control).GetComponentsInChildren<Renderer>(true)) {
                        if (!skyboxRenderers.ContainsKey(renderer))
                            skyboxRenderers.Add(renderer, renderer.enabled);
                        renderer.enabled = false;
                    }
                }
            if (galaxyCameraType != null)
                foreach (UnityEngine.Object control in UnityEngine.Object.FindObjectsOfType(galaxyCameraType)) {
                    Camera camera = ((Component)control).GetComponent<Camera>();
                    if (camera != null)
                        ClearWithoutSkybox(camera);
                }
            foreach (Camera camera in Camera.allCameras)
                PrepareSkyboxCamera(camera);
        }

        /// <summary>
        /// GameObject.Find returns only active objects, so deactivating each match lets the loop
        /// move on to the next object with the same name, and it ends when none remain active. It
        /// stops early on this object or the disk root. Before deactivating a hierarchy, it
        /// detaches this object and the disk root from it while keeping their world positions.
        /// DiskRoot is non-null here because both callers run only after a disk was built.
        /// </summary>
        void HideNamedSkybox(string name)
        {
            GameObject source;
            while ((source = GameObject.Find(name)) != null) {
                if (source == gameObject || source == DiskRoot)
                    return;
                if (transform.IsChildOf(source.transform))
                    transform.SetParent(null, true);
                if (DiskRoot.transform.IsChildOf(source.transform))
                    DiskRoot.transform.SetParent(null, true);
                if (!skyboxObjects.ContainsKey(source)) {
                    skyboxObjects.Add(source, source.activeSelf);
                    Debug.Log("[GalacticDisk] Disabled main-menu skybox hierarchy '" + source.name + "'.");
                }
                source.SetActive(false);
            }
        }

        /// <summary>
        /// Runs for every camera before culling and from UpdateSkybox. It re-deactivates recorded
        /// skybox objects that were turned back on, and it blackens cameras that clear to the
        /// skybox or that were already tracked.
        /// </summary>
        void PrepareSkyboxCamera(Camera camera)
        {
            if (!HidesSkybox)
                return;
            foreach (KeyValuePair<GameObject, bool> source in skyboxObjects)
                if (source.Key != null && source.Key.activeSelf)
                    source.Key.SetActive(false);
            if (camera.clearFlags == CameraClearFlags.Skybox || skyboxCameras.ContainsKey(camera))
                ClearWithoutSkybox(camera);
        }

        /// <summary>
        /// Stores the original flags and color only once; only the Skybox clear mode becomes
        /// SolidColor, while the background turns black in every case.
        /// </summary>
        void ClearWithoutSkybox(Camera camera)
        {
            if (!skyboxCameras.ContainsKey(camera))
                skyboxCameras.Add(camera, new SkyboxCameraState { flags = camera.clearFlags, color = camera.backgroundColor });
            if (camera.clearFlags == CameraClearFlags.Skybox)
                camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
        }

        /// <summary>
        /// Unsubscribes, then restores cameras, renderers and objects, skipping any that were
        /// destroyed. Objects are reactivated only if their scene is still loaded. All maps are
        /// emptied, so a second call changes nothing.
        /// </summary>
        void RestoreSkybox()
        {
            if (skyboxSubscribed)
                Camera.onPreCull -= PrepareSkyboxCamera;
            skyboxSubscribed = false;
            foreach (KeyValuePair<Camera, SkyboxCameraState> entry in skyboxCameras)
                if (entry.Key != null) {
                    entry.Key.clearFlags = entry.Value.flags;
                    entry.Key.backgroundColor = entry.Value.color;
                }
            foreach (KeyValuePair<Renderer, bool> entry in skyboxRenderers)
                if (entry.Key != null)
                    entry.Key.enabled = entry.Value;
            foreach (KeyValuePair<GameObject, bool> entry in skyboxObjects)
                if (entry.Key != null) {
                    if (entry.Key.scene.isLoaded)
                        entry.Key.SetActive(entry.Value);
                }
            skyboxCameras.Clear();
            skyboxRenderers.Clear();
            skyboxObjects.Clear();
        }

        /// <summary>
        /// Order matters: the skybox is restored first, then the disk renderer and root are
        /// released, and the properties are nulled so HidesSkybox turns false. Last, bit 1024 is
        /// removed from cameras that did not have it before.
        /// </summary>
        void ReleaseVisual()
        {
            RestoreSkybox();
            if (DiskRoot != null) {
                GalacticDiskObject disk = DiskRoot.GetComponent<GalacticDiskObject>();
                if (disk != null)
                    disk.ReleaseRenderer();
                DiskRoot.SetActive(false);
                GalacticDiskObject.Release(DiskRoot);
            }
            DiskRoot = null;
            SelectedConfig = null;
            foreach (KeyValuePair<Camera, bool> entry in cameraLayers)
                if (entry.Key != null && !entry.Value)
                    entry.Key.cullingMask &= ~1024;
            cameraLayers.Clear();
        }

        void OnDestroy()
        {
            ReleaseVisual();
            if (Active == this)
                Active = null;
        }

        /// <summary>
        /// First-seen states keyed by camera, renderer and GameObject, all consumed by
        /// RestoreSkybox.
        /// </summary>
        readonly Dictionary<Camera, SkyboxCameraState> skyboxCameras = new Dictionary<Camera, SkyboxCameraState>();
        readonly Dictionary<Renderer, bool> skyboxRenderers = new Dictionary<Renderer, bool>();
        readonly Dictionary<GameObject, bool> skyboxObjects = new Dictionary<GameObject, bool>();
        struct SkyboxCameraState { internal CameraClearFlags flags; internal Color color; }
    }
}
