/*
 * Keeps generated galaxy disks alive across scene loads by parenting them under one persistent
 * container and keeping a record (root, owner component, config) for each disk. Scene events and
 * the per-frame Tick drive the sequence. A load request drops body references and hides
 * everything. Load completion, or Tick noticing a scene mismatch, calls RebindAll. RebindAll
 * matches each record's config.planet to a loaded CelestialBody and regenerates any disk whose
 * object was destroyed. Tick keeps retrying binding on a throttled schedule while any record stays
 * unmatched. The container, event subscriptions and all flags are shared static state, reset only
 * by Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalacticDisk
{
    // Keeps generated resources and hydrated galaxy records across scene changes.
    internal static class DiskSceneCache
    {
        /// <summary>
        /// Holds one cached disk. The config is stored separately from the owner so RebindAll can
        /// regenerate the disk from it after the root or component has been destroyed.
        /// </summary>
        private sealed class Record
        {
            internal GameObject root;
            internal GalacticDiskObject owner;
            internal GalaxyConfig config;
        }

        private static readonly List<Record> records = new List<Record>();
        /// <summary>
        /// Lookup from a root transform to its record. It is rebuilt at the end of RebindAll
        /// because recovery can replace record.root with a new GameObject.
        /// </summary>
        private static readonly Dictionary<Transform, Record> byTransform =
            new Dictionary<Transform, Record>();
        private static GameObject container;
        private static bool subscribed;
        private static readonly SceneEvents sceneEvents = new SceneEvents();
        private static bool changingScene;
        private static bool needsBinding;
        private static bool clearing;
        private static GameScenes currentScene;
        private static int healthFrames;
        private static int bindingFrames;

        internal static bool SceneReady { get; private set; }
        internal static int Count { get { return records.Count; } }

        // Loaded gameplay scenes may contain multiple PSystem bodies. During these
        // scene-change events the hydrated root remains, but its renderer is inactive
        // until the scene's bodies can be matched by name.
        private sealed class SceneEvents
        {
            internal void Loading(GameScenes scene) { DiskSceneCache.BeginSceneChange(scene); }
            internal void Loaded(GameScenes scene) { DiskSceneCache.CompleteSceneChange(scene); }
        }

        /// <summary>
        /// Lazily creates the container and subscribes to scene events on first access. Register
        /// and RebindAll both go through it, so any use recreates them after Clear. SceneReady
        /// starts true only in a usable scene outside a scene change.
        /// </summary>
        internal static Transform Parent
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("GalacticDisk session cache") { layer = 10 };
                    // DontDestroyOnLoad is only valid in play mode. Outside it the container is an
                    // ordinary scene object.
                    if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(container);
                    currentScene = HighLogic.LoadedScene;
                    SceneReady = !changingScene && IsUsable(currentScene);
                    container.SetActive(SceneReady);
                }
                if (!subscribed)
                {
                    GameEvents.onGameSceneLoadRequested.Add(sceneEvents.Loading);
                    GameEvents.onLevelWasLoaded.Add(sceneEvents.Loaded);
                    // Both load-complete events call CompleteSceneChange, so a single load may
                    // rebind twice. RebindAll only counts rebinding when a body actually changed.
                    GameEvents.onLevelWasLoadedGUIReady.Add(sceneEvents.Loaded);
                    subscribed = true;
                }
                return container.transform;
            }
        }

        internal static bool IsUsable(GameScenes scene)
        {
            return scene == GameScenes.FLIGHT || scene == GameScenes.TRACKSTATION ||
                scene == GameScenes.SPACECENTER;
        }

        internal static void Register(GameObject root, CelestialBody body)
        {
            GalacticDiskObject owner = root.GetComponent<GalacticDiskObject>();
            // worldPositionStays keeps the disk where it was placed, and the scale reset then
            // removes any parent scaling.
            root.transform.SetParent(Parent, true);
            root.transform.localScale = Vector3.one;
            Record record;
            // A root that is already registered reuses its record instead of adding a duplicate,
            // so Register can be called again for the same object.
            if (!byTransform.TryGetValue(root.transform, out record))
            {
                record = new Record { root = root };
                records.Add(record);
                byTransform.Add(root.transform, record);
            }
            record.owner = owner;
            record.config = owner.config;
            owner.BindSceneBody(body);
            // Apply placement in the current frame.
            owner.LateUpdate();
        }

        /// <summary>
        /// Returns true for a null root and for an unknown transform without a disk component. It
        /// returns false when a cached record has lost its owner or when the owner cannot resolve
        /// its scene position, in which case rotation is not synced.
        /// </summary>
        internal static bool SyncAnchor(Transform root)
        {
            if (root == null) return true;
            Record record;
            bool cached = byTransform.TryGetValue(root, out record);
            GalacticDiskObject owner = cached ? record.owner : root.GetComponent<GalacticDiskObject>();
            if (owner == null) return !cached;
            if (!owner.SyncScenePosition()) return false;
            owner.SyncRotationForRendering();
            return true;
        }

        internal static void RequestBinding()
        {
            // The counter is reset only when no binding is already pending, so repeated requests
            // do not restart the fast-retry window.
            if (!needsBinding) bindingFrames = 0;
            needsBinding = true;
        }

        internal static void BeginSceneChange(GameScenes nextScene)
        {
            changingScene = true;
            SceneReady = false;
            if (container != null) container.SetActive(false);
            // Drop KSP body/scaled references before the source scene can unload. The
            // hydrated disk object, mesh, and cloud point data remain in the cache.
            foreach (Record record in records)
                if (record.owner != null) record.owner.ClearSceneBody();
        }

        /// <summary>
        /// Resets the retry counter so the new scene gets the full every-frame window before
        /// RebindAll runs immediately.
        /// </summary>
        internal static void CompleteSceneChange(GameScenes scene)
        {
            changingScene = false;
            currentScene = scene;
            needsBinding = true;
            bindingFrames = 0;
            RebindAll(scene);
        }

        internal static void Tick()
        {
            // Nothing runs between a load request and its completion, which keeps stale body
            // references from being touched.
            if (records.Count == 0 || changingScene) return;
            // Catch an ordinary flight-scene change without waiting for another event.
            if (currentScene != HighLogic.LoadedScene) { CompleteSceneChange(HighLogic.LoadedScene); return; }
            if (!IsUsable(currentScene)) return;
            // Runs a health scan every 30 ticks. A destroyed root or owner, or an owner reporting
            // a missing binding, schedules a rebind.
            if (++healthFrames >= 30)
            {
                healthFrames = 0;
                foreach (Record record in records)
                    if (record.root == null || record.owner == null ||
                        record.owner.SceneBindingMissing) { needsBinding = true; break; }
            }
            if (needsBinding)
            {
                ++bindingFrames;
                // Map loading may populate PSystemManager slightly after OnLevelLoaded
                // or GUIReady. Give late bodies a bounded retry window and no per-frame
                // disk regeneration or cloud-point upload.
                if (bindingFrames > 10 && bindingFrames % 30 != 0) return;
                RebindAll(currentScene);
            }
        }

        private static void RebindAll(GameScenes scene)
        {
            // In an unusable scene, for example the main menu, the cache stays hidden and records
            // keep their cleared bindings.
            if (!IsUsable(scene))
            {
                SceneReady = false;
                if (container != null) container.SetActive(false);
                return;
            }
            Transform cacheParent = Parent;
            // Bodies are indexed by exact, case-sensitive name, and later duplicates overwrite
            // earlier ones. GetBodyByName is only a fallback for names not found in this map.
            Dictionary<string, CelestialBody> loaded =
                new Dictionary<string, CelestialBody>(StringComparer.Ordinal);
            if (FlightGlobals.Bodies != null)
                foreach (CelestialBody body in FlightGlobals.Bodies)
                    if (body != null) loaded[body.name] = body;
            // Cleared up front and set again by any record that fails, so one unmatched planet
            // keeps the Tick retry loop running.
            needsBinding = false;
            int rebound = 0;
            foreach (Record record in records)
            {
                CelestialBody matched;
                if (!loaded.TryGetValue(record.config.planet, out matched) &&
                    FlightGlobals.Bodies != null)
                    matched = FlightGlobals.GetBodyByName(record.config.planet);
                if (matched == null || matched.scaledBody == null)
                {
                    // An unmatched disk is hidden and unbound but kept, so a body that loads late
                    // can still claim it.
                    if (record.root != null) record.root.SetActive(false);
                    if (record.owner != null) record.owner.ClearSceneBody();
                    needsBinding = true;
                    continue;
                }
                if (record.root == null || record.owner == null)
                {
                    // Detach from the old component before assigning a replacement cloud.
                    if (!ReferenceEquals(record.owner, null)) record.owner.ReleaseRenderer();
                    if (record.root == null)
                        record.root = new GameObject("GalacticDisk") { layer = 10 };
                    record.root.transform.SetParent(cacheParent, false);
                    record.root.transform.position = matched.scaledBody.transform.position;
                    try
                    {
                        // Rebuilds the mesh and component on the root from the stored config,
                        // placed at the matched body's scaled-space position.
                        GalacticDiskGenerator.RegenerateDisk(record.root, record.config);
                    }
                    catch (Exception ex)
                    {
                        // One bad cached disk must not prevent every other scene from drawing.
                        Debug.LogError("[GalacticDisk] Cached disk recovery failed: " + ex);
                        needsBinding = true;
                        continue;
                    }
                    record.owner = record.root.GetComponent<GalacticDiskObject>();
                    byTransform[record.root.transform] = record;
                }
                // Counts only records whose binding actually changes, which is the figure in the
                // log line below.
                if (record.owner.SceneBindingMissing ||
                    record.owner.orbitBody != matched) ++rebound;
                record.owner.BindSceneBody(matched);
                record.root.SetActive(true);
                GalacticDiskGenerator.RememberCachedDisk(record.root, record.config);
            }
            byTransform.Clear();
            foreach (Record record in records)
                if (record.root != null) byTransform[record.root.transform] = record;
            SceneReady = true;
            container.SetActive(true);
            // Disks that should have stars but whose particle system is empty get an UpdateDisk so
            // their particles are filled in again.
            foreach (Record record in records)
                if (record.owner != null && record.root.activeInHierarchy &&
                    record.owner.ps != null && record.config.starCount > 0 &&
                    record.owner.ps.particleCount == 0) record.owner.UpdateDisk();
            if (rebound > 0) Debug.Log("[GalacticDisk] Rebound " + rebound + " cached disks for " + scene + "; generated resources reused.");
        }


        /// <summary>
        /// Matches planet names by exact ordinal equality and skips records without an owner. An
        /// unknown planet gives an empty array.
        /// </summary>
        internal static GalacticDiskObject[] GetDisks(string planet)
        {
            List<GalacticDiskObject> matches = new List<GalacticDiskObject>();
            foreach (Record record in records)
                if (record.config.planet == planet && record.owner != null) matches.Add(record.owner);
            return matches.ToArray();
        }

        // Remove hydrated cache entries for a deleted body. Generated mesh and texture
        // resources are released immediately, even if the body's scene is no longer
        // loaded and its record cannot be rebound later.
        internal static int RemoveBody(string planet)
        {
            int removed = 0;
            // Iterates backwards so RemoveAt does not shift records that have not been visited
            // yet.
            for (int i = records.Count - 1; i >= 0; --i)
            {
                Record record = records[i];
                if (record.config.planet != planet) continue;
                if (record.root != null)
                {
                    byTransform.Remove(record.root.transform);
                    record.root.SetActive(false);
                }
                if (!ReferenceEquals(record.owner, null)) record.owner.ReleaseRenderer();
                // Release is also called when root is null or was destroyed, because the record is
                // dropped regardless.
                GalacticDiskObject.Release(record.root);
                records.RemoveAt(i);
                ++removed;
            }
            return removed;
        }


        internal static void Clear()
        {
            // A re-entry guard: a nested Clear during release returns at once instead of working
            // on half-cleared collections.
            if (clearing) return;
            clearing = true;
            SceneReady = false;
            if (container != null) container.SetActive(false);
            foreach (Record record in records)
                if (!ReferenceEquals(record.owner, null)) record.owner.ReleaseRenderer();
            records.Clear();
            byTransform.Clear();
            GalacticDiskObject.Release(container);
            container = null;
            if (subscribed)
            {
                GameEvents.onGameSceneLoadRequested.Remove(sceneEvents.Loading);
                GameEvents.onLevelWasLoaded.Remove(sceneEvents.Loaded);
                subscribed = false; GameEvents.onLevelWasLoadedGUIReady.Remove(sceneEvents.Loaded);
            }
            // All flags and counters return to their initial values, so the next Parent access
            // starts a fresh session.
            changingScene = needsBinding = false;
            healthFrames = bindingFrames = 0;
            clearing = false;
        }
    }
}
