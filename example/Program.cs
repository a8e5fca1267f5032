// The game's part, played here because the game can't be had: it loads the plug-ins, builds a small
// system (Sun, Kerbin, Mun) that persists across scenes, loads the main menu, space center,
// tracking station and flight with a camera each, runs a few frames and prints what each camera drew.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

static class Program
{
    /// <summary>
    /// Takes an optional game root folder as its first argument and returns 0 whenever it runs to
    /// the end.
    /// </summary>
    static int Main(string[] args)
    {
        // With no argument the executable's own folder is the root, and GameDatabase reads config
        // files from the GameData folder under it, so the plug-ins' configs must sit there.
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        KSPUtil.ApplicationRootPath = root;
        Application.isPlaying = true;
        // The game loads every plug-in at start-up.
        foreach (string plugin in new[] { "GalacticDisk.dll", "Singularity.dll" })
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, plugin));
        Console.WriteLine("Game root: " + root);

        // Body divides positions by 6000 for scaled space, so Kerbin's scaled body lands at x =
        // 13599840256 / 6000 ≈ 2266640, and the Mun's lands 12000000 / 6000 = 2000 units from
        // Kerbin's along z.
        CelestialBody sun = Body("Sun", new Vector3d(0, 0, 0), 261600000, 0, true);
        CelestialBody kerbin = Body("Kerbin", new Vector3d(13599840256, 0, 0), 600000, 70000, false);
        CelestialBody mun = Body("Mun", kerbin.position + new Vector3d(0, 0, 12000000), 200000, 0, false);
        // GetBodyByName compares GameObject names, so these bodies are found as Sun, Kerbin and
        // Mun.
        FlightGlobals.Bodies = new List<CelestialBody> { sun, kerbin, mun };
        var sunLogic = new GameObject("Sun logic");
        // LoadScene destroys every root object that is not marked this way, so the sun logic, the
        // skybox and the sky camera are the only objects made here that reach every scene.
        UnityEngine.Object.DontDestroyOnLoad(sunLogic);
        // AddComponent runs Sun.Awake at once, which sets Sun.Instance; the sun field is filled in
        // afterwards, so it is still null during Awake.
        sunLogic.AddComponent<Sun>().sun = sun;
        // Read once as a float vector, about (2266640, 0, 0); the scaled cameras below are placed
        // relative to it.
        Vector3 kerbinScaled = kerbin.scaledBody.transform.position;

        // The skybox that the game keeps across scenes.
        var galaxyCube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        galaxyCube.name = "GalaxyCube";
        galaxyCube.AddComponent<GalaxyCubeControl>();
        UnityEngine.Object.DontDestroyOnLoad(galaxyCube);
        // This camera renders only layer 18, and its depth of -10 is below every other camera here
        // (0 and 1); in Unity a lower depth draws first.
        Camera skyCamera = NewCamera("GalaxyCamera", Vector3.zero, 1 << 18, -10);
        skyCamera.gameObject.AddComponent<GalaxyCameraControl>();
        UnityEngine.Object.DontDestroyOnLoad(skyCamera.gameObject);

        // Each scene's cameras and objects are made after its LoadScene because the next LoadScene
        // destroys them, and LoadScene has already started the scene's KSPAddon types before they
        // exist.
        HighLogic.LoadScene(GameScenes.MAINMENU);
        Camera menuCamera = NewCamera("Main menu camera", Vector3.zero, 1, 0);
        new GameObject("MainMenuEnvLogic").AddComponent<MainMenuEnvLogic>().landscapeCamera = menuCamera;
        Run("MAINMENU", skyCamera);

        HighLogic.LoadScene(GameScenes.SPACECENTER);
        // This camera culls to layer 10, the layer Body puts scaled bodies on, and sits 1500
        // scaled units behind Kerbin on z, which is 1500 × 6000 = 9000 km in local terms.
        NewCamera("Space center scaled camera", kerbinScaled + new Vector3(0, 0, -1500), 1 << 10, 0);
        Run("SPACECENTER", skyCamera);

        HighLogic.LoadScene(GameScenes.TRACKSTATION);
        // 200000 scaled units back is 200000 × 6000 = 1.2e9 m in local terms.
        NewCamera("Tracking station scaled camera", kerbinScaled + new Vector3(0, 0, -200000), 1 << 10, 0);
        Run("TRACKSTATION", skyCamera);

        HighLogic.LoadScene(GameScenes.FLIGHT);
        // The flight camera sits 1 km above Kerbin's surface, inside its atmosphere; the scaled
        // camera follows it in scaled space.
        Vector3d flightPosition = kerbin.position + new Vector3d(0, 601000, 0);
        // Depth 1 makes it draw after the flight scaled camera (0) and the sky camera (-10).
        Camera local = NewCamera("Flight camera", flightPosition, 1, 1);
        // FlightCamera.fetch points to this component from Awake on; mainCamera is set only after
        // that.
        new GameObject("FlightCamera").AddComponent<FlightCamera>().mainCamera = local;
        // Dividing back into scaled space puts this camera 601000 / 6000 ≈ 100.17 units above
        // Kerbin's scaled centre.
        NewCamera("Flight scaled camera", (Vector3)(flightPosition / ScaledSpace.ScaleFactor), 1 << 10, 0);
        var singularity = new GameObject("Singularity").AddComponent<Singularity.Singularity>();
        singularity.loadedObjects.Add(new Singularity.SingularityObject(4f));
        Run("FLIGHT", skyCamera);
        Console.WriteLine("Singularity material shader: " + singularity.loadedObjects[0].singularityMaterial.shader.name);
        return 0;
    }

    /// <summary>
    /// A star gets no orbit, and any other body gets Orbit(0, 0), whose normal works out to (0, -0,
    /// 1), the z axis of the game's frame; the atmosphere flag follows the depth, so Kerbin's 70000
    /// sets it and 0 clears it.
    /// </summary>
    static CelestialBody Body(string name, Vector3d position, double radius, double atmosphereDepth, bool star)
    {
        var go = new GameObject(name);
        var body = go.AddComponent<CelestialBody>();
        body.position = position; body.Radius = radius; body.isStar = star;
        body.atmosphere = atmosphereDepth > 0; body.atmosphereDepth = atmosphereDepth;
        body.orbit = star ? null : new Orbit(0, 0);
        body.scaledBody = new GameObject(name + " scaled") { layer = 10 };
        body.scaledBody.transform.position = position / ScaledSpace.ScaleFactor;
        // The body and its scaled object are separate roots, so each must be marked on its own to
        // survive scene loads.
        UnityEngine.Object.DontDestroyOnLoad(go);
        UnityEngine.Object.DontDestroyOnLoad(body.scaledBody);
        return body;
    }

    /// <summary>
    /// Every camera gets a 1920 by 1080 view and a clip range of 1 to 3e7 units; cullingMask is a
    /// bit set of layers.
    /// </summary>
    static Camera NewCamera(string name, Vector3 position, int cullingMask, float depth)
    {
        var camera = new GameObject(name).AddComponent<Camera>();
        camera.transform.position = position;
        camera.cullingMask = cullingMask; camera.depth = depth;
        camera.pixelWidth = 1920; camera.pixelHeight = 1080;
        camera.nearClipPlane = 1; camera.farClipPlane = 3e7f;
        return camera;
    }

    /// <summary>
    /// Runs five frames so that code driven by the frame loop has acted, then prints each camera's
    /// last draw count and each of its command buffers with its number of draws, searched across
    /// every CameraEvent value.
    /// </summary>
    static void Run(string scene, Camera skyCamera)
    {
        for (int frame = 0; frame < 5; frame++) PlayerLoop.RunFrame();
        foreach (Camera camera in Camera.allCameras)
        {
            var names = new List<string>();
            foreach (CameraEvent evt in Enum.GetValues(typeof(CameraEvent)))
                foreach (CommandBuffer buffer in camera.GetCommandBuffers(evt))
                    names.Add(buffer.name + " (" + buffer.Draws.Count + ")");
            Console.WriteLine("  " + scene + " camera '" + camera.name + "': " + camera.lastDrawCount + " draws from "
                + names.Count + " command buffers" + (names.Count > 0 ? ": " + string.Join(", ", names) : ""));
        }
        GameObject cube = GameObject.Find("GalaxyCube");
        // The result is true only when the cube is found active, because Find skips inactive
        // objects, and the sky camera clears to the skybox.
        Console.WriteLine("  " + scene + " skybox shown: " + (cube != null && skyCamera.clearFlags == CameraClearFlags.Skybox));
    }
}
