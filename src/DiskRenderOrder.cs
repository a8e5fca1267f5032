/*
 * Keeps, per camera, the command buffers that disk renderers submit, and attaches them so disks
 * draw from farthest to nearest. Renderers call Submit or SubmitDot when they record, Hide when
 * culled and Remove when releasing. The first registered camera subscribes SortCamera to
 * Camera.onPreRender, and the subscription is dropped once no camera remains. Before each render,
 * SortCamera orders the visible entries and packs runs of dot-only disks into pooled
 * DistantGalaxyBatch buffers. It rebuilds the camera's attached list only when that list differs
 * from the previous one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalacticDisk
{
    // Per-camera registry: one pre-render far-to-near distance sort, deterministic ties,
    // stale-reference pruning, and command buffers reattached only when the order changes.
    internal static class DiskRenderOrder
    {
        /// <summary>
        /// Every add and remove uses this one event; removing with any other event would leave
        /// buffers attached.
        /// </summary>
        internal const CameraEvent DrawEvent = CameraEvent.BeforeForwardAlpha;
        sealed class Entry
        {
            internal MonoBehaviour renderer;
            internal Transform root;
            internal CommandBuffer commands;
            internal double distance;
            internal int index;
            internal int detailDraws;
            internal bool dot;
            internal DistantGalaxy.DrawData dotData;
            /// <summary>
            /// Submit sets this flag and Hide clears it. It persists across frames until one of
            /// them runs again.
            /// </summary>
            internal bool visible = true;
        }
        sealed class CameraState
        {
            internal CameraStats stats, reported;
            internal bool hasReport, reportedMap;
            internal float nextReport;
            internal readonly List<Entry> entries = new List<Entry>();
            internal readonly Dictionary<CommandBuffer, Entry> byCommands = new Dictionary<CommandBuffer, Entry>();
            internal readonly List<Entry> visible = new List<Entry>();
            /// <summary>
            /// attached mirrors the order currently on the camera, while wanted is rebuilt on each
            /// sort and compared against it.
            /// </summary>
            internal readonly List<CommandBuffer> attached = new List<CommandBuffer>(), wanted = new List<CommandBuffer>();
            /// <summary>
            /// A pool reused by position: the Nth batch of a sort is always batches[N].
            /// </summary>
            internal readonly List<DistantGalaxyBatch> batches = new List<DistantGalaxyBatch>();
            internal void Dispose(Camera camera)
            {
                // A destroyed camera compares equal to null, so its buffers are not removed, but
                // the batches are still disposed.
                if (camera != null) foreach (CommandBuffer buffer in attached) camera.RemoveCommandBuffer(DrawEvent, buffer);
                foreach (DistantGalaxyBatch batch in batches) batch.Dispose();
                attached.Clear(); batches.Clear();
            }
        }
        internal struct CameraStats
        {
            internal int detailedDisks, dotDisks, dotBatches, detailDraws;
        }

        /// <summary>
        /// A destroyed camera stays here as a key that compares equal to null until PruneCameras
        /// drops it.
        /// </summary>
        static readonly Dictionary<Camera, CameraState> cameras = new Dictionary<Camera, CameraState>();
        static readonly List<Camera> stale = new List<Camera>();
        static bool subscribed;
        internal static void Submit(Camera camera, MonoBehaviour renderer, CommandBuffer commands, int detailDraws = 1)
        {
            PruneCameras();
            if (!cameras.TryGetValue(camera, out var state)) { state = new CameraState(); cameras.Add(camera, state); if (!subscribed) { Camera.onPreRender += SortCamera; subscribed = true; } }
            // An existing entry keeps the renderer and root from its first call and only has its
            // flags refreshed. Clearing dot lets a detailed submit replace an earlier dot submit.
            if (state.byCommands.TryGetValue(commands, out var entry)) { entry.visible = true; entry.dot = false; entry.detailDraws = detailDraws; return; }
            entry = new Entry { renderer = renderer, root = renderer.transform.parent, commands = commands, index = state.entries.Count, detailDraws = detailDraws };
            state.entries.Add(entry); state.byCommands.Add(commands, entry);
        }

        internal static void SubmitDot(Camera camera, MonoBehaviour renderer, CommandBuffer commands, DistantGalaxy.DrawData data)
        {
            Submit(camera, renderer, commands, 0);
            var entry = cameras[camera].byCommands[commands]; entry.dot = true; entry.dotData = data;
        }

        internal static CameraStats Stats(Camera camera)
        {
            return cameras.TryGetValue(camera, out var state) ? state.stats : default(CameraStats);
        }

        internal static void Hide(Camera camera, CommandBuffer commands)
        {
            if (cameras.TryGetValue(camera, out var state) && state.byCommands.TryGetValue(commands, out var entry))
                entry.visible = false;
        }
        static void SortCamera(Camera camera)
        {
            if (camera == null || !cameras.TryGetValue(camera, out var state)) return;
            state.visible.Clear();
            // Only visible, live and active entries that DiskCamera.RendersDisk accepts take part.
            // Squared distance in double is enough for ordering.
            foreach (var entry in state.entries) if (entry.visible && entry.renderer != null && entry.root != null && entry.renderer.isActiveAndEnabled && DiskCamera.RendersDisk(camera, entry.root)) { Vector3 p = entry.root.position, c = camera.transform.position; double dx = p.x - c.x, dy = p.y - c.y, dz = p.z - c.z; entry.distance = dx * dx + dy * dy + dz * dz; state.visible.Add(entry); }
            state.visible.Sort(Compare);
            state.wanted.Clear(); state.stats = default(CameraStats);
            DistantGalaxyBatch pending = null;
            // Example: sorted entries dot A, dot B, detailed C, dot D give wanted = [batch 0
            // holding A and B, C, batch 1 holding D], keeping far-to-near order across both kinds.
            foreach (var entry in state.visible) {
                if (!entry.dot) {
                    FinishBatch(camera, state, ref pending);
                    state.wanted.Add(entry.commands);
                    state.stats.detailedDisks++; state.stats.detailDraws += entry.detailDraws; continue;
                }
                // Start a new batch once the current one is full.
                if (pending != null && pending.Count == DistantGalaxyBatch.Capacity) FinishBatch(camera, state, ref pending);
                // A new batch is allocated only when the pool is shorter than the number of
                // batches used so far; otherwise the pooled one is cleared and refilled.
                if (pending == null) { if (state.batches.Count <= state.stats.dotBatches) state.batches.Add(new DistantGalaxyBatch()); pending = state.batches[state.stats.dotBatches]; pending.Clear(); }
                pending.Add(entry.dotData); state.stats.dotDisks++;
            }
            FinishBatch(camera, state, ref pending);
            // Pooled batches left unused this sort are emptied, so any buffer still attached draws
            // nothing.
            for (int i = state.stats.dotBatches; i < state.batches.Count; i++) state.batches[i].commands.Clear();
            Report(camera, state);
            // AddCommandBuffer appends, so when the count or any position differs, every buffer is
            // detached and reattached in the wanted order.
            bool changed = state.wanted.Count != state.attached.Count;
            for (int i = 0; !changed && i < state.wanted.Count; i++) changed = state.wanted[i] != state.attached[i];
            if (!changed) return;
            foreach (CommandBuffer buffer in state.attached) camera.RemoveCommandBuffer(DrawEvent, buffer);
            state.attached.Clear();
            foreach (CommandBuffer buffer in state.wanted) { camera.AddCommandBuffer(DrawEvent, buffer); state.attached.Add(buffer); }
        }
        static void FinishBatch(Camera camera, CameraState state, ref DistantGalaxyBatch pending)
        {
            if (pending == null) return;
            pending.Finish(camera); state.wanted.Add(pending.commands); state.stats.dotBatches++; pending = null;
        }
        static void Report(Camera camera, CameraState state)
        {
            if (!Application.isPlaying) return;
            bool map = MapView.MapIsEnabled || HighLogic.LoadedScene == GameScenes.TRACKSTATION;
            // Logs at most once per five real-time seconds per camera, or sooner when switching
            // into or out of map view. It logs only when the view or the disk and batch counts
            // changed; a change in detailDraws alone never triggers a log.
            if (state.hasReport && state.reportedMap == map && Time.realtimeSinceStartup < state.nextReport) return;
            state.nextReport = Time.realtimeSinceStartup + 5f;
            CameraStats stats = state.stats, reported = state.reported;
            // Log only when the view or the counts have changed.
            if (!state.hasReport || state.reportedMap != map || stats.dotDisks != reported.dotDisks || stats.detailedDisks != reported.detailedDisks || stats.dotBatches != reported.dotBatches)
                Debug.Log("[GalacticDisk] Camera '" + camera.name + "' (" + (map ? "map" : HighLogic.LoadedScene == GameScenes.MAINMENU ? "main menu" : "flight/space center") + "): " + stats.detailedDisks + " detailed disks, " + stats.dotDisks + " dots in " + stats.dotBatches + " batches; " + stats.detailDraws + " detailed draws. Dot-only disks submit no star or volume draws.");
            state.hasReport = true; state.reportedMap = map; state.reported = stats;
        }
        /// <summary>
        /// Farthest first. Ties fall back to the root's instance ID, so the unstable List.Sort
        /// gives the same order every frame.
        /// </summary>
        static int Compare(Entry a, Entry b) { int c = b.distance.CompareTo(a.distance); return c != 0 ? c : a.root.GetInstanceID().CompareTo(b.root.GetInstanceID()); }
        internal static void Remove(Camera camera, CommandBuffer commands)
        {
            // The object cast tests for a real null reference, which lets a destroyed camera still
            // be looked up and cleaned up.
            if ((object)camera == null || !cameras.TryGetValue(camera, out var state)) return;
            if (state.byCommands.TryGetValue(commands, out var entry))
            {
                if (camera != null) camera.RemoveCommandBuffer(DrawEvent, commands);
                state.attached.Remove(commands);
                // Swap-removal: the last entry fills the removed slot and takes its index. When
                // the removed entry is itself last, it is written over itself and then dropped.
                int last = state.entries.Count - 1; var moved = state.entries[last]; state.entries[entry.index] = moved; moved.index = entry.index;
                state.entries.RemoveAt(last); state.byCommands.Remove(commands);
                // A removed dot's data may still sit in a batch, so every batch is emptied until
                // the next SortCamera refills them.
                foreach (DistantGalaxyBatch batch in state.batches) batch.commands.Clear();
            }
            if (state.entries.Count == 0) { state.Dispose(camera); cameras.Remove(camera); }
            PruneCameras();
        }
        static void PruneCameras()
        {
            stale.Clear();
            foreach (var pair in cameras) if (pair.Key == null) stale.Add(pair.Key);
            foreach (Camera camera in stale) { cameras[camera].Dispose(camera); cameras.Remove(camera); }
            // Unsubscribes once no cameras remain; the next Submit subscribes again.
            if (cameras.Count == 0 && subscribed) { Camera.onPreRender -= SortCamera; subscribed = false; }
        }
    }
}
