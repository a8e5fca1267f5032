/*
 * Builds a minimal game for a single test. The constructor writes the given definitions into a
 * temporary GameData under a fresh root, points the game's root path there, sends console output
 * to Log, and creates three bodies whose objects are kept across scene loads. Tests then load
 * scenes, add cameras and run frames, reading draw calls from camera command buffers and disks
 * from DiskSceneCache. Dispose undoes all of this in order, finishing with restoring the console
 * and deleting the root. Parallel test runs are disabled because this is all static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GalacticDisk;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalacticDisk.Tests
{
    /// <summary>
    /// A game run for one test: definitions in a temporary GameData, the Sun, Kerbin (with an
    /// atmosphere) and the Mun kept across scenes, cameras and frames. Dispose tears it all down.
    /// </summary>
    sealed class Game : IDisposable
    {
        /// <summary>
        /// Runs once per test process, before the first Game is built. Calling GetTypes forces both
        /// plug-in assemblies to load.
        /// </summary>
        static Game()
        {
            Application.isPlaying = true;
            // The game loads every plug-in at start-up, before the first frame.
            typeof(Singularity.Singularity).Assembly.GetTypes();
            typeof(GalacticDiskGenerator).Assembly.GetTypes();
        }

        /// <summary>
        /// A new GUID per Game keeps every test's files apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "galacticdisk-" + Guid.NewGuid().ToString("N"));
        public readonly CelestialBody Sun, Kerbin, Mun;
        public readonly StringWriter Log = new StringWriter();
        readonly List<GameObject> kept = new List<GameObject>();
        /// <summary>
        /// Console.Out is captured at construction so Dispose can restore it.
        /// </summary>
        readonly TextWriter console = Console.Out;

        public Game(params string[] definitions)
        {
            Directory.CreateDirectory(Path.Combine(Root, "GameData"));
            // All definitions are joined into one Test.cfg. With no definitions the file is empty.
            File.WriteAllText(Path.Combine(Root, "GameData", "Test.cfg"), string.Join("\n", definitions));
            KSPUtil.ApplicationRootPath = Root;
            Console.SetOut(Log);
            // Kerbin sits along +x from the Sun, so from Kerbin the Sun lies towards -x. Mun sits
            // 12,000,000 along z from Kerbin, and only Kerbin gets an atmosphere, 70000 deep.
            Sun = Body("Sun", new Vector3d(0, 0, 0), 261600000, 0, true);
            Kerbin = Body("Kerbin", new Vector3d(13599840000, 0, 0), 600000, 70000, false);
            Mun = Body("Mun", Kerbin.position + new Vector3d(0, 0, 12000000), 200000, 0, false);
            FlightGlobals.Bodies = new List<CelestialBody> { Sun, Kerbin, Mun };
            Keep(new GameObject("Sun logic")).AddComponent<Sun>().sun = Sun;
        }

        /// <summary>
        /// Kept objects survive scene loads, and the kept list lets Dispose destroy them.
        /// </summary>
        public GameObject Keep(GameObject go) { UnityEngine.Object.DontDestroyOnLoad(go); kept.Add(go); return go; }

        CelestialBody Body(string name, Vector3d position, double radius, double atmosphere, bool star)
        {
            var body = Keep(new GameObject(name)).AddComponent<CelestialBody>();
            body.position = position; body.Radius = radius; body.isStar = star;
            body.atmosphere = atmosphere > 0; body.atmosphereDepth = atmosphere;
            body.orbit = new Orbit(0, 0);
            // The scaled copy lies on layer 10, which Camera's default mask sees, at the body's
            // position divided by ScaledSpace.ScaleFactor.
            body.scaledBody = Keep(new GameObject(name + " scaled") { layer = 10 });
            body.scaledBody.transform.position = position / ScaledSpace.ScaleFactor;
            return body;
        }

        public Vector3 Scaled(CelestialBody body) { return body.scaledBody.transform.position; }

        public Camera Camera(string name, Vector3 position, int mask = 1 << 10)
        {
            var camera = new GameObject(name).AddComponent<Camera>();
            camera.transform.position = position;
            camera.cullingMask = mask; camera.nearClipPlane = 1; camera.farClipPlane = 3e7f;
            return camera;
        }

        public void Load(GameScenes scene) { HighLogic.LoadScene(scene); }
        public void Frames(int count) { for (int i = 0; i < count; i++) PlayerLoop.RunFrame(); }

        public static List<DrawCall> Draws(Camera camera)
        {
            var draws = new List<DrawCall>();
            // Collects only buffers attached at DrawEvent, in the order the camera returns them.
            foreach (CommandBuffer buffer in camera.GetCommandBuffers(DiskRenderOrder.DrawEvent)) draws.AddRange(buffer.Draws);
            return draws;
        }

        public static GalacticDiskObject Disk(string planet) { return DiskSceneCache.GetDisks(planet)[0]; }

        public void Dispose()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("end of test");
            DiskSceneCache.Clear();
            SingularityCompatibility.Clear();
            // DestroyImmediate removes the kept objects at once rather than at frame end.
            foreach (GameObject go in kept) UnityEngine.Object.DestroyImmediate(go);
            // The generator reads its definitions once per game run; the next test is a new run.
            typeof(GalacticDiskGenerator).GetField("definitions", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            FlightGlobals.Bodies = new List<CelestialBody>();
            MapView.MapIsEnabled = false;
            // A last frame runs after the reset while Log still captures output.
            Frames(1);
            Console.SetOut(console);
            // Deletes the root recursively, including any files a test added under it.
            Directory.Delete(Root, true);
        }
    }
}
