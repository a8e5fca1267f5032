/*
 * Finds the Singularity.Singularity type by reflection, scanning the loaded assemblies at most
 * once every 300 frames. Once its Instance exists, it switches each loaded object's
 * "Singularity/BlackHoleAccretionDisk" material to a shader from GalaxyShaderAssets and fills that
 * material from the object's fields. Camera hooks make the camera named "Singularity scene camera"
 * clear to transparent for each render and restore its settings afterwards. Bindings keep the
 * original shaders so RestoreMaterials can switch back when the instance changes or Clear runs.
 * Tick acts at most once per frame. DiskCamera decides which cameras draw a disk and takes a
 * camera's orientation from its view matrix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GalacticDisk {
internal static class SingularityCompatibility {
    /// <summary>
    /// Keyed by material, so that no material is replaced or configured twice.
    /// </summary>
    static readonly Dictionary<Material, Binding> bindings = new Dictionary<Material, Binding>();
    static readonly Dictionary<Camera, ClearState> captures = new Dictionary<Camera, ClearState>();
    /// <summary>
    /// A reusable list used to copy camera keys before AfterCapture removes them from captures.
    /// </summary>
    static readonly List<Camera> stale = new List<Camera>();
    static Type pluginType;
    static PropertyInfo instanceProperty;
    static FieldInfo objectsField;
    static FieldInfo materialField;
    static object instance;
    /// <summary>
    /// nextSearch is the earliest frame for the next assembly scan, lastTick guards against running
    /// twice in a frame, and an objectCount of -1 forces the next object scan.
    /// </summary>
    static int nextSearch, lastTick = -1, objectCount = -1;
    /// <summary>
    /// failed limits the warning to the first exception.
    /// </summary>
    static bool hooked, failed;
    static Shader replacement;

    internal static void Tick() {
        if (lastTick == Time.frameCount) return;
        lastTick = Time.frameCount;
        try {
            if (pluginType == null) {
                // While the type is missing, scans are spaced 300 frames apart; a failed scan at
                // frame 10 means the next one happens at frame 310.
                if (Time.frameCount < nextSearch) return;
                nextSearch = Time.frameCount + 300;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    pluginType = assembly.GetType("Singularity.Singularity", false);
                    if (pluginType != null) break;
                }
                if (pluginType == null) return;
                instanceProperty = pluginType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                objectsField = pluginType.GetField("loadedObjects", BindingFlags.Public | BindingFlags.Instance);
                // If either member is missing, the type is forgotten so that a later scan retries
                // the lookup.
                if (instanceProperty == null || objectsField == null) { pluginType = null; return; }
            }
            object owner = instanceProperty.GetValue(null, null);
            // A destroyed Unity object compares equal to null without being a null reference, so
            // it is turned into a real null here.
            if (owner is UnityEngine.Object && (UnityEngine.Object)owner == null) owner = null;
            // A new or vanished instance puts the old materials back and forces a rescan.
            if (owner != instance) {
                RestoreMaterials();
                instance = owner;
                objectCount = -1;
            }
            if (owner == null) return;
            IList loaded = objectsField.GetValue(owner) as IList;
            // Objects are rescanned only when their count changes or on every 60th frame; with an
            // unchanged count, frame 121 is skipped and frame 180 rescans.
            if (loaded == null || (loaded.Count == objectCount && Time.frameCount % 60 != 0)) return;
            objectCount = loaded.Count;
            if (!hooked) {
                Camera.onPreCull += BeforeCapture;
                Camera.onPostRender += AfterCapture;
                hooked = true;
            }
            int count = 0;
            foreach (object item in loaded) {
                if (item == null || item is UnityEngine.Object && (UnityEngine.Object)item == null) continue;
                // Caches the field lookup and repeats it only when the item's type differs from
                // the cached field's declaring type.
                if (materialField == null || materialField.DeclaringType != item.GetType())
                    materialField = item.GetType().GetField("singularityMaterial", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                Material material = materialField == null ? null : materialField.GetValue(item) as Material;
                // Already-bound materials and other shaders are skipped; a replaced material no
                // longer carries the original shader name either.
                if (material == null || bindings.ContainsKey(material) || material.shader == null || material.shader.name != "Singularity/BlackHoleAccretionDisk") continue;
                if (replacement == null) replacement = GalaxyShaderAssets.LoadSingularity();
                Shader original = material.shader;
                SetShader(material, replacement);
                ConfigureMaterial(material, owner, item);
                bindings.Add(material, new Binding { material = material, original = original, owner = owner, item = item });
                count++;
            }
            if (count > 0) Debug.Log("[GalacticDisk] Enabled transparent-background lensing for " + count + " Singularity materials.");
        } catch (Exception error) {
            if (!failed) Debug.LogWarning("[GalacticDisk] Singularity compatibility could not initialize: " + error.Message);
            failed = true;
        }
    }
    /// <summary>
    /// The temporary copy supplies the property values after the switch, and the keywords are
    /// reapplied separately. Destroy is used in play mode and DestroyImmediate outside it, because
    /// Unity allows Destroy only while playing.
    /// </summary>
    static void SetShader(Material material, Shader shader) {
        Material old = new Material(material);
        string[] keywords = material.shaderKeywords;
        material.shader = shader;
        material.CopyPropertiesFromMaterial(old);
        material.shaderKeywords = keywords;
        if (Application.isPlaying) UnityEngine.Object.Destroy(old); else UnityEngine.Object.DestroyImmediate(old);
    }
    /// <summary>
    /// Reads any instance field by name, returning null for a null owner or a missing field; this
    /// lets nested calls chain without null checks.
    /// </summary>
    static object Field(object owner, string name) {
        if (owner == null) return null;
        FieldInfo field = owner.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        return field == null ? null : field.GetValue(owner);
    }
    /// <summary>
    /// Accepts only a boxed float; any other type, or a missing field, yields the fallback.
    /// </summary>
    static float Number(object owner, string name, float fallback) {
        object value = Field(owner, name);
        return value is float ? (float)value : fallback;
    }
    /// <summary>
    /// Missing fields fall back to derived values. With gravity 4 and no radius fields,
    /// blackHoleRadius is sqrt(4)·5 = 10 and enclosingMeshRadius is 1·2·120 = 240. Disk radii are
    /// divided by 6000, and the speed is scaled by 2π/60, so the default of 60 becomes 2π.
    /// </summary>
    static void ConfigureMaterial(Material material, object owner, object item) {
        float gravity = Number(item, "gravity", 1f);
        material.SetFloat("gravity", gravity);
        material.SetFloat("blackHoleRadius", Number(item, "scaledRadius", Mathf.Sqrt(Mathf.Max(0f, gravity)) * 5f));
        material.SetFloat("enclosingMeshRadius", Number(item, "enclosingMeshRadius", Number(item, "scaleEnclosingMesh", 1f) * Mathf.Sqrt(Mathf.Abs(gravity)) * 120f));
        material.SetFloat("useScreenBuffer", 1f);
        material.SetFloat("useReflectionProbeMode", 0f);
        material.SetFloat("diskInnerRadius", Number(item, "accretionDiskInnerRadius", 1f) / 6000f);
        material.SetFloat("diskOuterRadius", Number(item, "accretionDiskOuterRadius", 5f) / 6000f);
        material.SetFloat("rotationSpeed", Number(item, "accretionDiskRotationSpeed", 60f) * Mathf.PI * 2f / 60f);
        object normal = Field(item, "accretionDiskNormal");
        material.SetVector("diskNormal", normal is Vector3 ? (Vector3)normal : Vector3.up);
        MaterialPropertyBlock block = Field(owner, "galaxyCubeControlMPB") as MaterialPropertyBlock;
        material.SetColor("galaxyFadeColor", block == null ? Color.white : block.GetColor("_Color"));
        material.SetMatrix("cubeMapRotation", Matrix4x4.Rotate(Planetarium.Rotation).inverse);
        MethodInfo getTime = owner.GetType().GetMethod("getTime", BindingFlags.Public | BindingFlags.Instance);
        // universalTime is set only when the owner exposes a public getTime method.
        if (getTime != null) material.SetFloat("universalTime", Convert.ToSingle(getTime.Invoke(owner, null)));
        material.SetTexture("objectCubeMap", Field(Field(item, "singularityCubeMap"), "singularityCubemap") as Texture);
        material.SetTexture("wormholeCubemap", Field(Field(item, "wormholeCubeMap"), "singularityCubemap") as Texture);
        material.SetTexture("SingularityScreenBuffer", Field(owner, "screenBufferFlip") as Texture);
        material.SetTexture("SingularityDepthTexture", Field(owner, "stackingDepthBuffer") as Texture);
    }
    /// <summary>
    /// Acts only while an instance is bound, only for the named capture camera, and only once
    /// before its matching AfterCapture; Color.clear is transparent black.
    /// </summary>
    static void BeforeCapture(Camera camera) {
        if (instance == null || camera == null || camera.name != "Singularity scene camera" || captures.ContainsKey(camera)) return;
        captures.Add(camera, new ClearState { flags = camera.clearFlags, color = camera.backgroundColor });
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.clear;
    }
    /// <summary>
    /// Restores the saved clear settings; for a destroyed camera, it only drops the entry.
    /// </summary>
    static void AfterCapture(Camera camera) {
        ClearState state;
        if (!captures.TryGetValue(camera, out state)) return;
        if (camera != null) {
            camera.clearFlags = state.flags;
            camera.backgroundColor = state.color;
        }
        captures.Remove(camera);
    }
    /// <summary>
    /// Only materials still using the replacement shader get their original shader back; they are
    /// reconfigured only if both their owner and item are still alive.
    /// </summary>
    static void RestoreMaterials() {
        foreach (Binding binding in bindings.Values) {
            if (binding.material == null || binding.material.shader != replacement || binding.original == null) continue;
            SetShader(binding.material, binding.original);
            bool ownerAlive = !(binding.owner is UnityEngine.Object) || (UnityEngine.Object)binding.owner != null;
            bool itemAlive = !(binding.item is UnityEngine.Object) || (UnityEngine.Object)binding.item != null;
            if (ownerAlive && itemAlive) ConfigureMaterial(binding.material, binding.owner, binding.item);
        }
        bindings.Clear();
    }
    /// <summary>
    /// Keys are copied into stale first, because AfterCapture removes entries from captures and the
    /// dictionary cannot change while it is being enumerated. Resetting lastTick allows Tick to run
    /// again in the same frame, and resetting failed re-enables the warning. The reflected type and
    /// members are kept.
    /// </summary>
    internal static void Clear() {
        RestoreMaterials();
        stale.Clear();
        foreach (Camera camera in captures.Keys) stale.Add(camera);
        foreach (Camera camera in stale) AfterCapture(camera);
        if (hooked) {
            Camera.onPreCull -= BeforeCapture;
            Camera.onPostRender -= AfterCapture;
            hooked = false;
        }
        instance = null;
        objectCount = -1;
        lastTick = -1;
        failed = false;
    }
    sealed class Binding { internal Material material; internal Shader original; internal object owner; internal object item; }
    struct ClearState { internal CameraClearFlags flags; internal Color color; }
}

internal static class DiskCamera {
    /// <summary>
    /// The menu disk root is drawn only by TargetCamera, and only in the main menu; reading
    /// TargetCamera can enable bit 1024 on that camera. Every other root is drawn by any camera
    /// whose culling mask includes layer 10.
    /// </summary>
    internal static bool RendersDisk(Camera camera, Transform root) {
        MainMenuGalaxy presentation = MainMenuGalaxy.Active;
        if (presentation != null && presentation.DiskRoot != null && presentation.DiskRoot.transform == root)
            return HighLogic.LoadedScene == GameScenes.MAINMENU && camera == presentation.TargetCamera;
        return (camera.cullingMask & 1024) != 0;
    }
    /// <summary>
    /// Zeroes the translation column and the projective row, which leaves only the view rotation.
    /// </summary>
    internal static Matrix4x4 Rotation(Camera camera) {
        Matrix4x4 matrix = camera.worldToCameraMatrix;
        matrix.m03 = matrix.m13 = matrix.m23 = 0f;
        matrix.m30 = matrix.m31 = matrix.m32 = 0f;
        matrix.m33 = 1f;
        return matrix;
    }
    /// <summary>
    /// The rows of the view matrix are the camera's axes in world space; the third row points
    /// backward because the camera looks down negative Z.
    /// </summary>
    internal static void Axes(Camera camera, out Vector3 right, out Vector3 up, out Vector3 back) {
        Matrix4x4 matrix = camera.worldToCameraMatrix;
        right = new Vector3(matrix.m00, matrix.m01, matrix.m02);
        up = new Vector3(matrix.m10, matrix.m11, matrix.m12);
        back = new Vector3(matrix.m20, matrix.m21, matrix.m22);
    }
    /// <summary>
    /// The negated third row of the view matrix is the direction the camera faces.
    /// </summary>
    internal static Vector3 Forward(Camera camera) {
        Matrix4x4 matrix = camera.worldToCameraMatrix;
        return new Vector3(-matrix.m20, -matrix.m21, -matrix.m22);
    }
}
}
